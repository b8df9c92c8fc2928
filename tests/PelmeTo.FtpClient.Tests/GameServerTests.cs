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

        Assert.Equal(("PelmeTo Test", "de_dust2", 2, 32), (info.Name, info.Map, info.Players, info.MaxPlayers));
        Assert.Equal(["Alice", "Bob"], players.Select(x => x.Name));
    }

    [Fact]
    public async Task RconRunsStatusAndKick()
    {
        using var server = new GameServer("Alice", "Bob");

        var status = await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "status");
        Assert.Contains("hostname:  PelmeTo Test", status);
        Assert.Contains("# 1 \"Alice\" 1 STEAM_0:0:1001 0 ", status);

        Assert.Contains("Kicked \"Alice\"", await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "kick #1"));
        var after = await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "status");
        Assert.DoesNotContain("Alice", after);
        Assert.Contains("\"Bob\"", after);
    }

    [Fact]
    public async Task RconWithWrongPasswordIsRefused()
    {
        using var server = new GameServer("Alice");

        Assert.Equal("Bad rcon_password.", await RconClient.ExecuteAsync("127.0.0.1", server.Port, "wrong", "kick #1"));
        Assert.Contains("Alice", await RconClient.ExecuteAsync("127.0.0.1", server.Port, "secret", "status"));
    }

    [Fact]
    public async Task SilentServerEndsBothClientsInAnError()
    {
        // Bound but never read, so no request gets an answer.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var port = ((IPEndPoint)silent.Client.LocalEndPoint!).Port;

        var query = Assert.ThrowsAnyAsync<OperationCanceledException>(() => GoldSrcQueryClient.QueryAsync("127.0.0.1", port).WaitAsync(TimeSpan.FromSeconds(15)));
        var rcon = Assert.ThrowsAnyAsync<OperationCanceledException>(() => RconClient.ExecuteAsync("127.0.0.1", port, "secret", "status").WaitAsync(TimeSpan.FromSeconds(15)));
        await Task.WhenAll(query, rcon);
    }
}
