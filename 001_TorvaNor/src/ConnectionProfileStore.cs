/*
 * Keeps the saved connection profiles in one JSON list beside the client's other stores. Password
 * and RconPassword are written encrypted for the current Windows user and decrypted on load.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaNor;

internal static class ConnectionProfileStore
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeTo", "FtpClient", "profiles.json");

    /// <summary>
    /// A missing or unreadable file gives an empty list, and a secret that cannot be decrypted
    /// gives an empty password.
    /// </summary>
    public static IReadOnlyList<ConnectionProfile> LoadAll()
    {
        try
        {
            if (!File.Exists(FilePath)) return [];
            var stored = JsonSerializer.Deserialize<List<ConnectionProfile>>(File.ReadAllText(FilePath)) ?? [];
            return stored.Select(x => x with { Password = Decrypt(x.Password), RconPassword = Decrypt(x.RconPassword) }).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Replaces the stored profile with the same id, or adds the profile at the end.
    /// </summary>
    public static void Save(ConnectionProfile profile)
    {
        var all = LoadAll().ToList();
        var index = all.FindIndex(x => x.Id == profile.Id);
        if (index >= 0) all[index] = profile; else all.Add(profile);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(all.Select(x => x with { Password = Encrypt(x.Password), RconPassword = Encrypt(x.RconPassword) }),
            new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string Encrypt(string value) => value.Length == 0 ? "" :
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));

    private static string Decrypt(string value)
    {
        try
        {
            return value.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return "";
        }
    }
}
