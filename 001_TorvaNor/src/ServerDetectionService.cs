/*
 * Probes an FTP server for a game server install and the add-ons layered on it. DetectAsync first
 * picks an install root through FindRootAsync, then checks fixed relative paths under that root
 * and reads a patch version with ReadSettingAsync. It downloads each binary it finds to
 * InspectBinaryAsync, which scans the bytes for a marker string and a nearby version number. The
 * local helpers and the private methods catch FTP and file errors and report them as absent, so a
 * failed probe shows up as "not found" instead of an exception.
 */
using System.IO;
using System.Text.RegularExpressions;
using FluentFTP;

namespace TorvaNor;

public sealed record ServerComponent(string Name, bool Detected, string Version, string Evidence)
{
    /// <summary>
    /// For example, a detected "AMXX" with version "1.9.0" shows "✓ AMXX 1.9.0", while an
    /// undetected one shows "— AMXX" and never a version.
    /// </summary>
    public string Display => (Detected ? "✓ " : "— ") + Name + (Detected && !string.IsNullOrWhiteSpace(Version) ? " " + Version : "");
}

public sealed record ServerDetectionResult(string Root, IReadOnlyList<ServerComponent> Components)
{
    public string Summary => string.Join(Environment.NewLine, Components.Select(x => x.Display));
}

public static class ServerDetectionService
{
    /// <summary>
    /// Matches two to four dot-separated numbers with an optional leading "v" and an optional -/+
    /// suffix; the digit lookarounds keep it from starting or ending inside a longer number, so
    /// "v1.9.0-git5294" yields "1.9.0-git5294".
    /// </summary>
    private static readonly Regex VersionRegex = new(@"(?<!\d)(?:v\s*)?(\d+\.\d+(?:\.\d+){0,2}(?:[-+][a-z0-9._-]+)?)(?!\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static async Task<ServerDetectionResult> DetectAsync(AsyncFtpClient client, string currentPath)
    {
        var root = await FindRootAsync(client, currentPath);

        // Empty parts are dropped, so root "" with "cstrike/x" gives "/cstrike/x" and root
        // "/srv/hl" gives "/srv/hl/cstrike/x".
        string RemotePath(string path) => "/" + string.Join('/', new[] { root.Trim('/'), path.Trim('/') }.Where(x => x.Length > 0));
        async Task<bool> File(string path) { try { return await client.FileExists(RemotePath(path)); } catch { return false; } }
        async Task<bool> Dir(string path) { try { return await client.DirectoryExists(RemotePath(path)); } catch { return false; } }

        // The || operator short-circuits, so later paths are probed only when earlier ones are
        // missing.
        var hlds = await File("cstrike/liblist.gam") || await File("hlds.exe") || await File("hlds_linux");
        var amxx = await Dir("cstrike/addons/amxmodx") || await Dir("addons/amxmodx");
        // If neither directory exists, this still falls back to "addons/amxmodx", but the binary
        // inspection for that path is skipped because amxx is false.
        var amxxBase = await Dir("cstrike/addons/amxmodx") ? "cstrike/addons/amxmodx" : "addons/amxmodx";
        var metamod = await File("cstrike/addons/metamod/dlls/metamod.dll") || await File("cstrike/addons/metamod/dlls/metamod.so") || await File("addons/metamod/dlls/metamod.dll");
        var metaBinary = await File("cstrike/addons/metamod/dlls/metamod.dll") ? "cstrike/addons/metamod/dlls/metamod.dll" : await File("cstrike/addons/metamod/dlls/metamod.so") ? "cstrike/addons/metamod/dlls/metamod.so" : "addons/metamod/dlls/metamod.dll";
        var reapi = await File(amxxBase + "/modules/reapi_amxx.dll") || await File(amxxBase + "/modules/reapi_amxx_i386.so");
        var reapiBinary = await File(amxxBase + "/modules/reapi_amxx.dll") ? amxxBase + "/modules/reapi_amxx.dll" : amxxBase + "/modules/reapi_amxx_i386.so";
        // When the .dll is missing, the .so path is assumed without probing; InspectBinaryAsync
        // rechecks existence and returns (false, null) if it is absent too.
        var amxxBinary = await File(amxxBase + "/dlls/amxmodx_mm.dll") ? amxxBase + "/dlls/amxmodx_mm.dll" : amxxBase + "/dlls/amxmodx_mm_i386.so";
        // An empty string means neither engine file exists, and the inspection below is then
        // skipped.
        var engineBinary = await File("swds.dll") ? "swds.dll" : await File("engine_i486.so") ? "engine_i486.so" : "";
        var gameBinary = await File("cstrike/dlls/mp.dll") ? "cstrike/dlls/mp.dll" : await File("cstrike/dlls/cs.so") ? "cstrike/dlls/cs.so" : "";
        // The patch version is read even when the install itself was not detected, and it is null
        // if steam.inf or the key is missing.
        var hldsVersion = await ReadSettingAsync(client, RemotePath("cstrike/steam.inf"), "PatchVersion");

        var amxxInfo = amxx ? await InspectBinaryAsync(client, RemotePath(amxxBinary), "AMX Mod X", "AMXX") : (false, null);
        var metaInfo = metamod ? await InspectBinaryAsync(client, RemotePath(metaBinary), "Metamod") : (false, null);
        var reapiInfo = reapi ? await InspectBinaryAsync(client, RemotePath(reapiBinary), "ReAPI") : (false, null);
        var rehldsInfo = engineBinary.Length > 0 ? await InspectBinaryAsync(client, RemotePath(engineBinary), "ReHLDS") : (false, null);
        var gameInfo = gameBinary.Length > 0 ? await InspectBinaryAsync(client, RemotePath(gameBinary), "ReGameDLL", "ReGameDLL_CS") : (false, null);

        // The first, second, fifth and sixth components count as detected from file presence
        // alone, while the third and fourth count only when their marker is found inside the
        // binary; an empty root is reported as "/".
        return new ServerDetectionResult(root.Length == 0 ? "/" : root, new[]
        {
            new ServerComponent("HLDS", hlds, hldsVersion, hlds ? RemotePath("cstrike/liblist.gam") : "not found"),
            new ServerComponent("AMXX", amxx, amxxInfo.Item2, amxx ? RemotePath(amxxBase) : "not found"),
            new ServerComponent("ReHLDS", rehldsInfo.Item1, rehldsInfo.Item2, engineBinary.Length > 0 ? RemotePath(engineBinary) : "not found"),
            new ServerComponent("ReGameDLL", gameInfo.Item1, gameInfo.Item2, gameBinary.Length > 0 ? RemotePath(gameBinary) : "not found"),
            new ServerComponent("ReAPI", reapi, reapiInfo.Item2, reapi ? RemotePath(reapiBinary) : "not found"),
            new ServerComponent("Metamod", metamod, metaInfo.Item2, metamod ? RemotePath(metaBinary) : "not found")
        });
    }

    /// <summary>
    /// Builds an ordered, case-insensitively deduplicated list of candidates (the current path,
    /// each of its ancestors, "/", then every top-level directory) and returns the first one that
    /// holds cstrike/liblist.gam or cstrike/addons. For example, "/srv/hl/cstrike" yields
    /// "/srv/hl/cstrike", "/srv/hl", "/srv" and "/". The result has no trailing slash, and ""
    /// stands for the root.
    /// </summary>
    private static async Task<string> FindRootAsync(AsyncFtpClient client, string current)
    {
        var candidates = new List<string>();
        void Add(string? p)
        {
            // A blank input becomes "/", and any other input gets one leading slash and no
            // trailing slash.
            var path = string.IsNullOrWhiteSpace(p) ? "/" : "/" + p.Trim('/');
            if (!candidates.Contains(path, StringComparer.OrdinalIgnoreCase)) candidates.Add(path);
        }
        Add(current);
        var ancestor = current.TrimEnd('/');
        while (ancestor.Contains('/')) { ancestor = ancestor[..ancestor.LastIndexOf('/')]; Add(ancestor); }
        Add("/");
        try
        {
            // A failed listing only leaves the top-level directories out of the candidates.
            foreach (var item in await client.GetListing("/"))
                if (item.Type == FtpObjectType.Directory && item.Name is not "." and not "..") Add(item.FullName);
        }
        catch { }

        foreach (var candidate in candidates)
        {
            // "/" maps to "" so the concatenation gives "/cstrike/..." and not "//cstrike/...".
            var prefix = candidate == "/" ? "" : candidate;
            try { if (await client.FileExists(prefix + "/cstrike/liblist.gam") || await client.DirectoryExists(prefix + "/cstrike/addons")) return prefix; }
            catch { }
        }
        // With no match, the current path itself is used as the root.
        return current == "/" ? "" : current.TrimEnd('/');
    }

    /// <summary>
    /// Decoding as Latin-1 maps each byte to one char, so text indices line up with file offsets.
    /// The earliest hit of any marker, matched case-insensitively, anchors a window that starts 80
    /// chars before it and is at most 320 chars long. For example, a marker at 1000 gives chars 920
    /// to 1239. The method returns (true, null) when a marker is found but no version string is.
    /// </summary>
    private static async Task<(bool, string?)> InspectBinaryAsync(AsyncFtpClient client, string remote, params string[] markers)
    {
        var temp = Path.GetTempFileName();
        try
        {
            if (!await client.FileExists(remote)) return (false, null);
            await client.DownloadFile(temp, remote);
            var bytes = await File.ReadAllBytesAsync(temp);
            return await Task.Run(() =>
            {
                var text = System.Text.Encoding.Latin1.GetString(bytes);
                // DefaultIfEmpty(-1) keeps Min from throwing when no marker occurs.
                var markerIndex = markers.Select(x => text.IndexOf(x, StringComparison.OrdinalIgnoreCase)).Where(x => x >= 0).DefaultIfEmpty(-1).Min();
                if (markerIndex < 0) return (false, (string?)null);
                var start = Math.Max(0, markerIndex - 80);
                var length = Math.Min(320, text.Length - start);
                var versions = VersionRegex.Matches(text[start..(start + length)]).Select(x => x.Groups[1].Value).ToList();
                return (true, versions.FirstOrDefault());
            });
        }
        catch { return (false, null); }
        finally { try { File.Delete(temp); } catch { } }
    }

    private static async Task<string?> ReadSettingAsync(AsyncFtpClient client, string remote, string key)
    {
        var temp = Path.GetTempFileName();
        try
        {
            if (!await client.FileExists(remote)) return null;
            await client.DownloadFile(temp, remote);
            var m = Regex.Match(await File.ReadAllTextAsync(temp), @"(?im)^\s*" + Regex.Escape(key) + @"\s*=\s*([^\r\n;]+)");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }
        catch { return null; }
        finally { try { File.Delete(temp); } catch { } }
    }
}
