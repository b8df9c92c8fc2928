/*
 * Immutable connection settings, including remote paths and console port and password, whose text
 * form is only its name.
 */
namespace TorvaNor;

internal sealed record ConnectionProfile(
    string Id,
    string Name,
    string Host,
    int Port,
    string Username,
    string Password,
    int Security,
    string LocalPath = "",
    string RemotePath = "/",
    int RconPort = 27015,
    string RconPassword = "")
{
    public override string ToString() => Name;
}
