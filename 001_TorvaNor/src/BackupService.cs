/*
 * Keeps downloaded copies of remote files in a per-user folder, indexed by one JSON list.
 * CreateAsync saves a copy under a fresh id and prepends its entry, so the list stays newest
 * first. RestoreAsync uploads a copy back over its original path, and Delete drops the file and
 * its entry. Every index change rereads the whole index through List before rewriting it, and an
 * index that cannot be read then stops the change rather than being rewritten.
 */
using System.IO;
using System.Text.Json;
using FluentFTP;

namespace TorvaNor;

/// <summary>
/// Local backup copy of a remote file.
/// </summary>
internal sealed record BackupEntry(string Id, string RemotePath, string FileName, long Size, DateTime Created, string DataPath)
{
    public string Display => $"{Created:dd.MM.yyyy HH:mm:ss}  •  {RemotePath}";
}

internal static class BackupService
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeTo", "FtpClient", "Backups");
    private static readonly string IndexPath = Path.Combine(Root, "index.json");

    public static IReadOnlyList<BackupEntry> List(bool throwIfUnreadable = false)
    {
        try
        {
            return !File.Exists(IndexPath) ? new List<BackupEntry>() : JsonSerializer.Deserialize<List<BackupEntry>>(File.ReadAllText(IndexPath)) ?? new List<BackupEntry>();
        }
        catch when (!throwIfUnreadable)
        {
            // An unreadable or malformed index shows as empty; CreateAsync and Delete pass true, so
            // they never rewrite it with only the new state.
            return Array.Empty<BackupEntry>();
        }
    }

    public static async Task<BackupEntry?> CreateAsync(AsyncFtpClient client, string remotePath)
    {
        try
        {
            // A missing remote file, like any thrown error, gives null and saves nothing.
            if (!await client.FileExists(remotePath))
                return null;
            Directory.CreateDirectory(Root);
            var id = Guid.NewGuid().ToString("N");
            // The copy keeps the remote extension, so /cfg/server.cfg becomes 32 hex digits plus
            // .cfg.
            var data = Path.Combine(Root, id + Path.GetExtension(remotePath));
            if (await client.DownloadFile(data, remotePath) != FtpStatus.Success || !File.Exists(data))
                return null;
            var entry = new BackupEntry(id, remotePath, Path.GetFileName(remotePath),
                new FileInfo(data).Length, DateTime.Now, data);
            var all = List(true).ToList();
            all.Insert(0, entry);
            File.WriteAllText(IndexPath,
                JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            return entry;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces the remote file unconditionally, and the final true lets FluentFTP create missing
    /// remote directories.
    /// </summary>
    public static async Task RestoreAsync(AsyncFtpClient client, BackupEntry entry) =>
        await client.UploadFile(entry.DataPath, entry.RemotePath, FtpRemoteExists.Overwrite, true);

    /// <summary>
    /// False when the copy cannot be deleted or the index cannot be read or rewritten.
    /// </summary>
    public static bool Delete(BackupEntry entry)
    {
        try
        {
            if (File.Exists(entry.DataPath))
                File.Delete(entry.DataPath);
            File.WriteAllText(IndexPath,
                JsonSerializer.Serialize(List(true).Where(x => x.Id != entry.Id)));
        }
        catch
        {
            return false;
        }
        return true;
    }
}
