/*
 * Plain stand-in for a Counter-Strike 1.6 game server (HLDS), which cannot be had here. It listens
 * on a UDP port of 127.0.0.1 (or of the --host address) and answers what the client's monitor and
 * RCON console send: the info query, the player challenge and list, and the RCON challenge and
 * commands (status, kick, changelevel; any other command is only acknowledged).
 *
 * dotnet run --project stubs/hlds -- --port 27015 --name "Test" --map de_dust2 --rcon secret --player Alice --player Bob
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

string Arg(string key, string fallback) => Array.IndexOf(args, key) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var host = IPAddress.Parse(Arg("--host", "127.0.0.1"));
var port = int.Parse(Arg("--port", "27015"));
var hostname = Arg("--name", "HLDS stand-in");
var map = Arg("--map", "de_dust2");
var rconPassword = Arg("--rcon", "");
var players = args.Select((value, index) => (value, index)).Where(x => x.index > 0 && args[x.index - 1] == "--player")
    .Select((x, i) => new Player(i + 1, x.value, $"STEAM_0:0:{1000 + i + 1}", 0)).ToList();
var started = DateTime.UtcNow;
var challenge = Random.Shared.Next(100_000_000, int.MaxValue);
byte[] header = [255, 255, 255, 255];

using var udp = new UdpClient(new IPEndPoint(host, port));
Console.WriteLine($"hlds stand-in on {host}:{port} • {hostname} • {map} • {players.Count} players");
while (true)
{
    var request = await udp.ReceiveAsync();
    var data = request.Buffer;
    if (data.Length < 5 || data[..4].Any(b => b != 255)) continue;
    var reply = Answer(data[4..]);
    if (reply is not null) await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
}

byte[]? Answer(byte[] payload)
{
    var text = Encoding.ASCII.GetString(payload);
    if (text.StartsWith("TSource Engine Query"))
    {
        // 0x49 layout: protocol, name, map, folder, game, app id, players, max players, bots.
        var info = new List<byte> { 0x49, 48 };
        foreach (var field in new[] { hostname, map, "cstrike", "Counter-Strike" }) info.AddRange(Encoding.UTF8.GetBytes(field + "\0"));
        info.AddRange([10, 0, (byte)players.Count, 32, 0]);
        return [.. header, .. info];
    }
    if (payload[0] == 0x55)
    {
        // A player request with the issued challenge gets the list; any other gets the challenge.
        if (payload.Length < 5 || BitConverter.ToInt32(payload, 1) != challenge) return [.. header, 0x41, .. BitConverter.GetBytes(challenge)];
        var list = new List<byte> { 0x44, (byte)players.Count };
        foreach (var player in players)
        {
            list.Add((byte)player.UserId);
            list.AddRange(Encoding.UTF8.GetBytes(player.Name + "\0"));
            list.AddRange(BitConverter.GetBytes(player.Frags));
            list.AddRange(BitConverter.GetBytes((float)(DateTime.UtcNow - started).TotalSeconds));
        }
        return [.. header, .. list];
    }
    if (text.StartsWith("challenge rcon")) return Text($"challenge rcon {challenge}\n");
    var rcon = Regex.Match(text.TrimEnd('\n', '\0'), "^rcon (\\S+) \"([^\"]*)\" (.*)$", RegexOptions.Singleline);
    if (!rcon.Success) return null;
    if (rcon.Groups[1].Value != challenge.ToString()) return Text("Bad challenge.\n");
    if (rconPassword.Length == 0 || rcon.Groups[2].Value != rconPassword) return Text("Bad rcon_password.\n");
    return Text(string.Concat(rcon.Groups[3].Value.Split(';').Select(x => Run(x.Trim()))));
}

byte[] Text(string value) => [.. header, .. Encoding.UTF8.GetBytes(value)];

string Run(string command)
{
    var name = command.Split(' ')[0];
    var argument = command[name.Length..].Trim();
    switch (name)
    {
        case "status":
            var status = new StringBuilder()
                .Append($"hostname:  {hostname}\nversion :  48/1.1.2.7 stand-in\ntcp/ip  :  127.0.0.1:{port}\nmap     :  {map}\n")
                .Append($"players :  {players.Count} active (32 max)\n\n#      name userid uniqueid frag time ping loss adr\n");
            foreach (var p in players)
                status.Append($"#{p.UserId,2} \"{p.Name}\" {p.UserId} {p.SteamId} {p.Frags} {DateTime.UtcNow - started:mm\\:ss} 5 0 127.0.0.1:{27005 + p.UserId}\n");
            return status.Append($"{players.Count} users\n").ToString();
        case "kick":
            // "#id" picks by user id, anything else by name; a quoted reason after it is ignored.
            var target = Regex.Match(argument, "^(?:#(\\d+)|\"([^\"]*)\"|(\\S+))");
            var kicked = players.FirstOrDefault(p => target.Groups[1].Success ? p.UserId.ToString() == target.Groups[1].Value
                : p.Name == (target.Groups[2].Success ? target.Groups[2].Value : target.Groups[3].Value));
            if (kicked is null) return "Player not found.\n";
            players.Remove(kicked);
            return $"Kicked \"{kicked.Name}\"\n";
        case "changelevel":
            if (argument.Length == 0) return "changelevel <levelname>\n";
            map = argument;
            return $"Changing level to {map}\n";
        default:
            return $"\"{command}\" accepted\n";
    }
}

record Player(int UserId, string Name, string SteamId, int Frags);
