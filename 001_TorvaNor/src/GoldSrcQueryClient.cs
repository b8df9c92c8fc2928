/*
 * Queries a game server over UDP for its info and player list. QueryAsync connects one socket to
 * the host's first resolved address, times the info request as the ping and passes the reply to
 * ParseInfo; it then trades a challenge for the player list, which ParsePlayers decodes. Both
 * parsers walk the reply with a shared position that ReadString moves past NUL-terminated strings.
 */
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace TorvaNor;

public sealed record GoldSrcServerInfo(string Name, string Map, int Players, int MaxPlayers, long PingMs);
public sealed record GoldSrcPlayer(byte Index, string Name, int Score, float Duration);

internal static class GoldSrcQueryClient
{
    private static readonly byte[] Header = [255, 255, 255, 255];

    public static async Task<(GoldSrcServerInfo Info, IReadOnlyList<GoldSrcPlayer> Players)> QueryAsync(
        string host, int port, CancellationToken token = default)
    {
        var ips = await Dns.GetHostAddressesAsync(host, token);
        using var udp = new UdpClient(ips[0].AddressFamily);
        udp.Client.ReceiveTimeout = 4000;
        // ReceiveAsync ignores ReceiveTimeout, so the same time is given to it as a cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(udp.Client.ReceiveTimeout);
        token = timeout.Token;

        udp.Connect(new IPEndPoint(ips[0], port));

        var query = Header
            .Concat(Encoding.ASCII.GetBytes("TSource Engine Query\0"))
            .ToArray();

        // The ping covers only this send and the info reply; a reply after 37 ms gives PingMs 37.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await SendAsync(udp, query);
        var data = (await udp.ReceiveAsync(token)).Buffer;
        watch.Stop();

        var info = ParseInfo(data, watch.ElapsedMilliseconds);
        IReadOnlyList<GoldSrcPlayer> players = [];

        // Any failure while fetching players is swallowed, so the info is still returned with an
        // empty player list.
        try
        {
            await SendAsync(udp, Header.Concat(new byte[] {0x55, 0xFF, 0xFF, 0xFF, 0xFF}).ToArray());
            var challenge = (await udp.ReceiveAsync(token)).Buffer;
            // A valid challenge reply has type byte 0x41 and four challenge bytes at offsets 5 to
            // 8, hence the nine-byte minimum.
            if (challenge.Length >= 9 && challenge[4] == 0x41)
            {
                await SendAsync(udp, Header.Concat(new byte[] {0x55}).Concat(challenge.Skip(5).Take(4)).ToArray());
                players = ParsePlayers((await udp.ReceiveAsync(token)).Buffer);
            }
        }
        catch
        {
        }

        return (info, players);
    }

    private static Task<int> SendAsync(UdpClient udp, byte[] data) => udp.SendAsync(data, data.Length);

    private static GoldSrcServerInfo ParseInfo(byte[] data, long ping)
    {
        if (data.Length < 6) throw new InvalidOperationException("Răspuns query invalid.");
        var p = 5;
        var type = data[4];
        // The 0x49 layout has one extra byte before the name and two skipped bytes before the
        // counts; the 0x6D layout has an extra leading string instead.
        if (type == 0x49)
        {
            p++;
            var name = ReadString(data, ref p);
            var map = ReadString(data, ref p);
            ReadString(data, ref p);
            ReadString(data, ref p);
            p += 2;
            var players = data[p++];
            var max = data[p++];
            return new(name, map, players, max, ping);
        }

        if (type == 0x6D)
        {
            ReadString(data, ref p);
            var name = ReadString(data, ref p);
            var map = ReadString(data, ref p);
            ReadString(data, ref p);
            ReadString(data, ref p);
            var players = data[p++];
            var max = data[p++];
            return new(name, map, players, max, ping);
        }

        throw new InvalidOperationException($"Tip query necunoscut: 0x{type:X2}.");
    }

    private static IReadOnlyList<GoldSrcPlayer> ParsePlayers(byte[] data)
    {
        var items = new List<GoldSrcPlayer>();
        if (data.Length < 6 || data[4] != 0x44) return items;
        var p = 6;
        var count = data[5];
        // Each entry is an index byte, a NUL-terminated name and eight bytes of score and
        // duration, so a player named "ab" takes 12 bytes.
        for (var i = 0; i < count && p < data.Length; i++)
        {
            var idx = data[p++];
            var name = ReadString(data, ref p);
            if (p + 8 > data.Length) break;
            var score = BitConverter.ToInt32(data, p); p += 4;
            var duration = BitConverter.ToSingle(data, p); p += 4;
            items.Add(new(idx, name, score, duration));
        }
        return items;
    }

    private static string ReadString(byte[] data, ref int position)
    {
        var start = position;
        while (position < data.Length && data[position] != 0) position++;
        var value = Encoding.UTF8.GetString(data, start, position - start);
        // The terminator is skipped only when present, so bytes 'd','e',0 at offsets 10 to 12
        // return "de" and leave position at 13.
        if (position < data.Length) position++;
        return value;
    }
}
