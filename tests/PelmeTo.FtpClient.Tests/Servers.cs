/*
 * Test helpers: the peers that the client's jobs talk to, each on a free port of 127.0.0.1. The
 * FTP server is Debian's pyftpdlib over a folder the tests fill; the game server is the hlds
 * stand-in built beside the tests. The client's stores are kept in a temporary folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using FluentFTP;

namespace PelmeTo.FtpClient.Tests;

internal static class TestSetup
{
    /// <summary>LocalApplicationData follows XDG_DATA_HOME here, so backups stay out of the user's folder.</summary>
    [ModuleInitializer]
    internal static void KeepStoresInTemp() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("pelmeto-data-").FullName);

    internal static int FreePort(SocketType type)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Dgram ? ProtocolType.Udp : ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}

public sealed class FtpServer : IDisposable
{
    private readonly Process process;
    public string Root { get; } = Directory.CreateTempSubdirectory("pelmeto-ftp-").FullName;
    public int Port { get; } = TestSetup.FreePort(SocketType.Stream);

    public FtpServer()
    {
        process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            $"-m pyftpdlib -i 127.0.0.1 -p {Port} -w -d {Root} -u admin -P secret") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        for (var tries = 0; ; tries++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
    }

    /// <summary>Writes a file under the served folder, making its folders.</summary>
    public void Put(string path, string content)
    {
        var full = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    public async Task<AsyncFtpClient> ConnectAsync()
    {
        var client = new AsyncFtpClient("127.0.0.1", "admin", "secret", Port);
        await client.Connect();
        return client;
    }

    public void Dispose()
    {
        process.Kill(true);
        process.WaitForExit();
        Directory.Delete(Root, true);
    }
}

[CollectionDefinition(nameof(FtpServer))]
public sealed class FtpServerCollection : ICollectionFixture<FtpServer>;

public sealed class GameServer : IDisposable
{
    private readonly Process process;
    public int Port { get; } = TestSetup.FreePort(SocketType.Dgram);

    public GameServer(params string[] players) : this(IPAddress.Loopback, players) { }

    public GameServer(IPAddress host, params string[] players)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "hlds"))
        {
            RedirectStandardOutput = true,
            ArgumentList = { "--host", host.ToString(), "--port", Port.ToString(), "--name", "PelmeTo Test", "--map", "de_dust2", "--rcon", "secret" }
        };
        foreach (var player in players) { info.ArgumentList.Add("--player"); info.ArgumentList.Add(player); }
        process = Process.Start(info)!;
        // The stand-in prints one line once its socket is bound.
        process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}
