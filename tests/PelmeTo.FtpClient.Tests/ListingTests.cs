/*
 * Checks how remote and local listing rows derive the type label, size text and icon from name and
 * size, and how a transfer row formats its progress and raises change notifications.
 */
using System.ComponentModel;
using FluentFTP;
using TorvaNor;

namespace PelmeTo.FtpClient.Tests;

public class ListingTests
{
    [Fact]
    public void RowsShowTypeSizeAndProgressText()
    {
        // 1536 / 1024 gives 1.5 KB, and the upper-case CFG extension still maps to the Config icon
        // kind.
        var config = new RemoteEntry(new FtpListItem("server.CFG", 1536, FtpObjectType.File, DateTime.Now));
        var folder = new RemoteEntry(new FtpListItem("cstrike", 4096, FtpObjectType.Directory, DateTime.Now));
        // 3 × 1024³ bytes prints as 3.0 GB, and a name with no extension gets the generic file
        // label.
        var bare = new RemoteEntry(new FtpListItem("hlds_run", 3L * 1024 * 1024 * 1024, FtpObjectType.File, DateTime.Now));
        Assert.Equal(("CFG File", "1.5 KB", "⚙", "Config"), (config.TypeLabel, config.DisplaySize, config.Icon, config.IconKind));
        Assert.Equal(("Folder", "—", "📁", "Folder"), (folder.TypeLabel, folder.DisplaySize, folder.Icon, folder.IconKind));
        Assert.Equal(("Fișier", "3.0 GB", "▫", "File"), (bare.TypeLabel, bare.DisplaySize, bare.Icon, bare.IconKind));

        var directory = Directory.CreateTempSubdirectory();
        File.WriteAllBytes(Path.Combine(directory.FullName, "admin.amxx"), new byte[2048]);
        var plugin = new LocalEntry(new FileInfo(Path.Combine(directory.FullName, "admin.amxx")));
        var local = new LocalEntry(directory);
        Assert.Equal(("AMXX File", "2.0 KB", "Plugin"), (plugin.TypeLabel, plugin.DisplaySize, plugin.IconKind));
        // A local folder shows an empty size where a remote folder shows a dash.
        Assert.Equal(("Folder", "", "📁"), (local.TypeLabel, local.DisplaySize, local.Icon));

        var transfer = new TransferItem("server.cfg", "Upload", 512);
        var changed = new List<string?>();
        transfer.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // A progress of 140 still reads as a Percent of 100, 2097152 B/s shows as 2.00 MB/s, and
        // 65 seconds shows as 00:01:05.
        transfer.Update(new FtpProgress(140, 512, 2097152, TimeSpan.FromSeconds(65), "", "", null));
        Assert.Equal(("0.5 KB", 100d, "2.00 MB/s", "00:01:05"), (transfer.SizeText, transfer.Percent, transfer.SpeedText, transfer.RemainingText));
        transfer.Cancel();
        Assert.Equal("Cancelled", transfer.Status);
        Assert.Contains(nameof(TransferItem.SpeedText), changed);
        Assert.Contains(nameof(TransferItem.Status), changed);
    }
}
