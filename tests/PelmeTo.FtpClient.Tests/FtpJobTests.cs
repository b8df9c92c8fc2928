/*
 * Runs the detection and backup jobs against the shared FTP server fixture; each test fills it
 * with Put before connecting a client. Detection is checked on a Windows and a Linux layout.
 * Backups are checked through create, list, restore and delete, through an index file left half
 * written, and through a source file that does not exist.
 */
using TorvaNor;

namespace PelmeTo.FtpClient.Tests;

/// <summary>
/// Every test here shares one FtpServer fixture, and the backup list is not cleared between tests,
/// so assertions look up their own entry instead of counting entries.
/// </summary>
[Collection(nameof(FtpServer))]
public class FtpJobTests(FtpServer server)
{
    [Fact]
    public async Task DetectionFindsRootAndComponents()
    {
        server.Put("win/cs/cstrike/liblist.gam", "game \"Counter-Strike\"");
        server.Put("win/cs/cstrike/steam.inf", "PatchVersion=1.1.2.7\n");
        server.Put("win/cs/swds.dll", "MZ....ReHLDS engine build 3.13.0.788 ....");
        server.Put("win/cs/cstrike/dlls/mp.dll", "MZ....ReGameDLL_CS version 5.26.0.668 ....");
        server.Put("win/cs/cstrike/addons/amxmodx/dlls/amxmodx_mm.dll", "MZ....AMX Mod X 1.10.0.5467 ....");
        server.Put("win/cs/cstrike/addons/amxmodx/modules/reapi_amxx.dll", "MZ....ReAPI 5.24.0.300 ....");
        server.Put("win/cs/cstrike/addons/metamod/dlls/metamod.dll", "MZ....Metamod-r v1.3.0.149 ....");
        // A Linux server, without ReAPI and with an engine that is not ReHLDS.
        server.Put("linux/cs/cstrike/liblist.gam", "game \"Counter-Strike\"");
        // This engine has no ReHLDS marker and there is no steam.inf, so the expected summary has
        // "— ReHLDS" and a bare "✓ HLDS" with no version.
        server.Put("linux/cs/engine_i486.so", "ELF....HLDS engine build 8684 ....");
        server.Put("linux/cs/cstrike/dlls/cs.so", "ELF....ReGameDLL_CS version 5.21.0.556 ....");
        server.Put("linux/cs/cstrike/addons/amxmodx/dlls/amxmodx_mm_i386.so", "ELF....AMX Mod X 1.9.0.5294 ....");
        server.Put("linux/cs/cstrike/addons/metamod/dlls/metamod.so", "ELF....Metamod v1.21p37 ....");
        using var client = await server.ConnectAsync();

        // The start path lies deep under cstrike, yet the expected root is /win/cs.
        var windows = await ServerDetectionService.DetectAsync(client, "/win/cs/cstrike/addons/amxmodx");
        var linux = await ServerDetectionService.DetectAsync(client, "/linux/cs");

        Assert.Equal("/win/cs", windows.Root);
        Assert.Equal(["✓ HLDS 1.1.2.7", "✓ AMXX 1.10.0.5467", "✓ ReHLDS 3.13.0.788", "✓ ReGameDLL 5.26.0.668", "✓ ReAPI 5.24.0.300", "✓ Metamod 1.3.0.149"],
            windows.Summary.Split(Environment.NewLine));
        Assert.Equal("/linux/cs", linux.Root);
        // The marker "v1.21p37" is expected to show as Metamod 1.21.
        Assert.Equal(["✓ HLDS", "✓ AMXX 1.9.0.5294", "— ReHLDS", "✓ ReGameDLL 5.21.0.556", "— ReAPI", "✓ Metamod 1.21"],
            linux.Summary.Split(Environment.NewLine));
    }

    [Fact]
    public async Task BackupIsCreatedListedRestoredAndDeleted()
    {
        server.Put("backup/server.cfg", "hostname \"A\"");
        using var client = await server.ConnectAsync();

        var entry = await BackupService.CreateAsync(client, "/backup/server.cfg");
        Assert.NotNull(entry);
        // The new entry is expected at position 0 of List.
        Assert.Equal(entry, BackupService.List()[0]);
        Assert.Equal("hostname \"A\"", File.ReadAllText(entry.DataPath));

        server.Put("backup/server.cfg", "hostname \"B\"");
        await BackupService.RestoreAsync(client, entry);
        Assert.Equal("hostname \"A\"", File.ReadAllText(Path.Combine(server.Root, "backup/server.cfg")));

        BackupService.Delete(entry);
        Assert.DoesNotContain(BackupService.List(), x => x.Id == entry.Id);
        Assert.False(File.Exists(entry.DataPath));
    }

    [Fact]
    public async Task BackupsKeepAnIndexTheyCannotRead()
    {
        server.Put("backup/users.ini", "\"STEAM_0:0:1\" \"\" \"abc\" \"ce\"");
        using var client = await server.ConnectAsync();
        var first = await BackupService.CreateAsync(client, "/backup/users.ini");
        var index = Path.Combine(Path.GetDirectoryName(first!.DataPath)!, "index.json");

        // Another instance is midway through rewriting the index.
        var partial = File.ReadAllText(index)[..^1];
        File.WriteAllText(index, partial);

        Assert.Null(await BackupService.CreateAsync(client, "/backup/users.ini"));
        Assert.False(BackupService.Delete(first));
        Assert.Equal(partial, File.ReadAllText(index));
        // Putting the closing bracket back makes the index readable again, and the first backup is
        // expected to be listed.
        File.WriteAllText(index, partial + "]");
        Assert.Contains(first, BackupService.List());
    }

    [Fact]
    public async Task BackupOfMissingFileIsNull()
    {
        using var client = await server.ConnectAsync();

        Assert.Null(await BackupService.CreateAsync(client, "/backup/missing.cfg"));
    }
}
