/*
 * Sends one command to a game server over UDP in two round trips: it first asks for a challenge
 * token, then sends the command with that token and the password, and returns the server's text
 * reply. One linked cancellation, started before the first send, bounds both receives together, so
 * the whole exchange gets five seconds in total.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaNor;

internal static class RconClient
{
    public static async Task<string> ExecuteAsync(string host, int port, string password, string command, CancellationToken token = default)
    {
        // Only the first address that DNS returns is used.
        var endpoint = new IPEndPoint((await Dns.GetHostAddressesAsync(host, token))[0], port);
        using var udp = new UdpClient(endpoint.AddressFamily);
        udp.Client.ReceiveTimeout = 5000;
        // ReceiveAsync ignores ReceiveTimeout, so the same time is given to it as a cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(udp.Client.ReceiveTimeout);
        token = timeout.Token;
        udp.Connect(endpoint);

        // Both requests start with four 255 bytes, and the reply header of the same length is
        // skipped below.
        var challenge = new byte[] { 255, 255, 255, 255 }.Concat(Encoding.ASCII.GetBytes("challenge rcon\n")).ToArray();
        await udp.SendAsync(challenge, challenge.Length);
        var firstReply = await udp.ReceiveAsync(token);
        var text = Encoding.ASCII.GetString(firstReply.Buffer);
        // The token is the first run of non-whitespace after "challenge rcon"; if the reply lacks
        // it, no command is sent.
        var match = Regex.Match(text, @"challenge rcon\s+(\S+)");
        if (!match.Success) throw new InvalidOperationException("Serverul nu a returnat challenge-ul RCON.");

        var commandText = Encoding.ASCII.GetBytes($"rcon {match.Groups[1].Value} \"{password}\" {command}\n");
        var request = new byte[] { 255, 255, 255, 255 }.Concat(commandText).ToArray();
        await udp.SendAsync(request, request.Length);
        var response = await udp.ReceiveAsync(token);
        // A reply of four bytes or fewer is decoded whole, because only longer replies are assumed
        // to carry the header.
        var responseOffset = response.Buffer.Length > 4 ? 4 : 0;
        return Encoding.UTF8.GetString(response.Buffer, responseOffset, response.Buffer.Length - responseOffset).Trim('\0', '\n', '\r');
    }
}
