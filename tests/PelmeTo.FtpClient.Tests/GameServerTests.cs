/*
 * Exercises the query and RCON clients against the hlds helper and two hand-made UDP peers on free
 * loopback ports, each disposed when its test ends. Real-server tests check parsed info, players
 * and command output, while the fake peers check timeouts, the older info layout and the refusal
 * of unexpected replies.
 */
using System.Net;
using System.Net.Sockets;
using TorvaNor;

namespace PelmeTo.FtpClient.Tests;

public class GameServerTests
{
    [Fact]
    public async Task MonitorQueryGivesInfoAndPlayers()
    {
        using var server = new GameServer("Alice", "Bob");

        var (info, players) = await GoldSrcQueryClient.QueryAsync("127.0.0.1", server.Port);

        // The count of 2 matches the two names handed to the helper.
        Assert.Equal(("PelmeTo Test", "de_dust2", 2, 32), (info.Name, info.Map, info.Players, info.MaxPlayers));
        Assert.Equal(["Alice", "Bob"], players.Select(x => x.Name));
    }

    [Fact]
    public async Task RconRunsStatusAndKick()
    {
        using var server = new GameServer("Alice", "Bob");

        var status = await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "status");
        Assert.Contains("hostname:  PelmeTo Test", status);
        // Alice is listed as #1, which is the form the kick command below uses.
        Assert.Contains("# 1 \"Alice\" 1 STEAM_0:0:1001 0 ", status);

        Assert.Contains("Kicked \"Alice\"", await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "kick #1"));
        var after = await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "status");
        Assert.DoesNotContain("Alice", after);
        Assert.Contains("\"Bob\"", after);
    }

    [Fact]
    public async Task BothClientsReachAnIpv6Host()
    {
        using var server = new GameServer(IPAddress.IPv6Loopback, "Alice");

        var (info, _) = await GoldSrcQueryClient.QueryAsync("::1", server.Port);
        Assert.Equal("PelmeTo Test", info.Name);
        Assert.Contains("\"Alice\"", await RconClient.ExecuteAsync("::1", server.Port, "secret", "status"));
    }

    [Fact]
    public async Task RconWithWrongPasswordIsRefused()
    {
        using var server = new GameServer("Alice");

        // A wrong password returns the server's refusal text as the result instead of throwing,
        // and the following status shows the kick was not carried out.
        Assert.Equal("Bad rcon_password.", await RconClient.ExecuteAsync("127.0.0.1", server.Port, "wrong", "kick #1"));
        Assert.Contains("Alice", await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "status"));
    }

    [Fact]
    public async Task SilentServerEndsBothClientsInAnError()
    {
        // Bound but never read, so no request gets an answer.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;

        // WaitAsync would end in a TimeoutException, which ThrowsAnyAsync would not accept, so
        // each client must cancel itself within 15 seconds; derived types such as
        // TaskCanceledException also pass.
        var query = Assert.ThrowsAnyAsync<OperationCanceledException>(() => GoldSrcQueryClient.QueryAsync("127.0.0.1", port).WaitAsync(TimeSpan.FromSeconds(15)));
        var rcon = Assert.ThrowsAnyAsync<OperationCanceledException>(() => RconClient.ExecuteAsync("127.0.0.1", port, "secret", "status").WaitAsync(TimeSpan.FromSeconds(15)));
        // Both waits run at once, so the test takes about one timeout rather than two.
        await Task.WhenAll(query, rcon);
    }

    [Fact]
    public async Task OldInfoLayoutIsReadAndOddRepliesAreRefused()
    {
        // Answers the info query in the older 0x6D layout and everything else with a reply that
        // is neither a player challenge nor an RCON challenge.
        using var fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)fake.Client.LocalEndPoint!).Port;
        // The reply is the header, the 0x6D type byte, then null-terminated address, name, map,
        // folder and game strings, followed by the player count 3 and the maximum 20 that the
        // assertion below expects.
        byte[] oldInfo = [255, 255, 255, 255, 0x6D, .. "127.0.0.1:27015\0Old Server\0de_nuke\0cstrike\0Counter-Strike\0"u8, 3, 20];
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var request = await fake.ReceiveAsync();
                // Byte 4 is the request type after the four 0xFF header bytes, and only 'T' gets
                // the info reply.
                byte[] reply = request.Buffer[4] == (byte)'T' ? oldInfo : [255, 255, 255, 255, (byte)'X'];
                await fake.SendAsync(reply, reply.Length, request.RemoteEndPoint);
            }
        });

        var (info, players) = await GoldSrcQueryClient.QueryAsync("127.0.0.1", port);
        Assert.Equal(("Old Server", "de_nuke", 3, 20), (info.Name, info.Map, info.Players, info.MaxPlayers));
        Assert.Empty(players);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RconClient.ExecuteAsync("127.0.0.1", port, "secret", "status"));
        Assert.Equal("Serverul nu a returnat challenge-ul RCON.", error.Message);
    }
}
