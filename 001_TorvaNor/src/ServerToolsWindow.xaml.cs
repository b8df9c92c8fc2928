/*
 * Code-behind for a tabbed server tools window that works against one FTP connection and one RCON
 * endpoint. FTP features first locate the server root and the amxmodx folder through
 * EnsureServerRootAsync, then build every remote path with Remote and Amxx, so detection must run
 * before any path is formed. Edits to plugins.ini and config files download to a temp file, change
 * it locally and upload it again, and BackupService takes a copy before the remote file is
 * overwritten. The monitor tab polls a query client on a timer and, when a password is set,
 * replaces its player rows with rows parsed from RCON status output, which the kick and ban
 * buttons then target.
 */
using FluentFTP;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace TorvaNor;

public partial class ServerToolsWindow : Window
{
    private readonly AsyncFtpClient client;
    private readonly string currentRemote;
    private readonly string localPath;
    /// <summary>
    /// Empty means the FTP root; after detection it is a leading-slash path with no trailing slash,
    /// and Remote reads it on every call.
    /// </summary>
    private string serverRoot;
    /// <summary>
    /// May hold null when no saved profile was passed; SaveRcon_Click checks for that before using
    /// it.
    /// </summary>
    private readonly string? profileId;
    /// <summary>
    /// Set while a monitor refresh is running so the timer, the tab change and the button cannot
    /// start overlapping refreshes across awaits.
    /// </summary>
    private bool monitorBusy;
    /// <summary>
    /// Remote path of the config last loaded into the editor, so Save writes back to that file even
    /// if the combo box selection has changed since.
    /// </summary>
    private string? loadedConfigPath;
    /// <summary>
    /// Path of the amxmodx folder relative to serverRoot; detection may switch it to the variant
    /// under cstrike.
    /// </summary>
    private string amxxPrefix = "addons/amxmodx";
    private readonly ObservableCollection<PluginRow> plugins = [];
    private readonly ObservableCollection<CompareRow> comparisons = [];
    private readonly ObservableCollection<ServerPlayer> players = [];
    /// <summary>
    /// Fires every five seconds for the window's lifetime; the Tick handler decides whether a
    /// refresh actually runs.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer monitorTimer = new() { Interval = TimeSpan.FromSeconds(5) };

    public ServerToolsWindow(AsyncFtpClient ftpClient, string remotePath, string localFolder, string host,
        string? savedProfileId = null, int rconPort = 27015, string rconPassword = "", int initialTab = 0)
    {
        InitializeComponent();
        client = ftpClient; currentRemote = remotePath; localPath = localFolder; profileId = savedProfileId;
        // Derives a first guess at the server root by cutting the remote path at the amxmodx
        // folder, e.g. "/home/cs/addons/amxmodx/configs" gives "/home/cs", and "/addons/amxmodx"
        // gives "" (the FTP root).
        var markerIndex = remotePath.IndexOf("/addons/amxmodx", StringComparison.OrdinalIgnoreCase);
        serverRoot = markerIndex >= 0 ? remotePath[..markerIndex] : remotePath.TrimEnd('/');
        ConnectionLabel.Text = client?.IsConnected == true ? $"Connected • {host} • {remotePath}" : $"FTP disconnected • RCON remains available";
        RconHost.Text = host; RconPort.Text = rconPort.ToString(); RconPassword.Password = rconPassword;
        PluginsGrid.ItemsSource = plugins; CompareGrid.ItemsSource = comparisons; PlayersGrid.ItemsSource = players;
        // Clamps the requested tab into the valid range so an out-of-range initialTab opens the
        // first or last tab instead of throwing.
        ToolsTabs.SelectedIndex = Math.Clamp(initialTab, 0, ToolsTabs.Items.Count - 1);
        RefreshBackups();
        // Index 5 is the Monitor / RCON tab, so polling only reaches the network while that tab is
        // visible and auto refresh is ticked.
        monitorTimer.Tick += async (_, _) => { if (ToolsTabs.SelectedIndex == 5 && AutoRefreshCheck.IsChecked == true) await RefreshMonitorAsync(); };
        monitorTimer.Start();
        Loaded += async (_, _) => { if (ToolsTabs.SelectedIndex == 5) await RefreshMonitorAsync(); };
        ToolsTabs.SelectionChanged += async (_, _) => { if (ToolsTabs.SelectedIndex == 5) await RefreshMonitorAsync(); };
        // Stops the timer on close so Tick no longer fires against a closed window.
        Closed += (_, _) => monitorTimer.Stop();
    }

    /// <summary>
    /// Returns false after telling the user to connect; every FTP handler returns early on false
    /// rather than letting later calls fail on a disconnected client.
    /// </summary>
    private bool Connected()
    {
        if (client?.IsConnected == true) return true;
        MessageBox.Show("Conectează-te la FTP pentru această funcție.", "PelmeTo.Ro"); return false;
    }

    /// <summary>
    /// Joins serverRoot and a relative path into an absolute remote path, e.g. root "/srv/cs" and
    /// "cstrike/server.cfg" give "/srv/cs/cstrike/server.cfg", and an empty root gives
    /// "/cstrike/server.cfg".
    /// </summary>
    private string Remote(string relative) => "/" + (((serverRoot.Trim('/') is { Length: > 0 } mounted) ? $"{mounted}/" : "") + relative.TrimStart('/'));
    /// <summary>
    /// Same as Remote but under the detected amxmodx prefix, e.g. root "/home" with prefix
    /// "cstrike/addons/amxmodx" maps "configs/plugins.ini" to
    /// "/home/cstrike/addons/amxmodx/configs/plugins.ini".
    /// </summary>
    private string Amxx(string relative = "") => Remote(amxxPrefix.TrimEnd('/') + "/" + relative.TrimStart('/'));

    /// <summary>
    /// Returns silently when disconnected, so callers that then touch the client must have checked
    /// Connected first.
    /// </summary>
    private async Task EnsureServerRootAsync()
    {
        if (client?.IsConnected != true) return;
        var candidates = new List<string>();
        // Normalises each candidate to a leading slash with no trailing slash, maps null or blank
        // to "/", and drops duplicates ignoring case.
        void Add(string? value) { var c = string.IsNullOrWhiteSpace(value) ? "/" : "/" + value.Trim('/'); if (!candidates.Contains(c, StringComparer.OrdinalIgnoreCase)) candidates.Add(c); }
        Add(serverRoot); Add(currentRemote); Add("/");
        var ancestor = currentRemote.TrimEnd('/');
        // Adds every ancestor of the current folder, e.g. "/home/cs/addons" adds "/home/cs",
        // "/home" and finally "" (stored as "/").
        while (ancestor.Contains('/')) { ancestor = ancestor[..ancestor.LastIndexOf('/')]; Add(ancestor); }
        // Iterates a snapshot, so subfolders found here are added as candidates but are not
        // themselves listed: the search goes one level down from each starting folder.
        foreach (var directory in candidates.ToArray())
        {
            try
            {
                foreach (var item in await client.GetListing(directory))
                    if (item.Type == FtpObjectType.Directory && item.Name is not ("." or ".."))
                        Add(item.FullName);
            }
            catch { }
        }
        // Candidates are tried in insertion order, so the previous root, the current folder and
        // "/" win over ancestors and subfolders.
        foreach (var candidate in candidates)
        {
            // Remote reads serverRoot, so the field is set tentatively for each probe and restored
            // when neither prefix exists under that candidate.
            var oldRoot = serverRoot;
            serverRoot = candidate == "/" ? "" : candidate;
            foreach (var prefix in new[] { "addons/amxmodx", "cstrike/addons/amxmodx" })
                try { if (await client.DirectoryExists(Remote(prefix))) { amxxPrefix = prefix; ConnectionLabel.Text = $"Connected • server root: {(serverRoot.Length == 0 ? "/" : serverRoot)} • {amxxPrefix}"; return; } } catch { }
            serverRoot = oldRoot;
        }
        // Reached only when no candidate holds either amxmodx layout; serverRoot has been restored
        // to its earlier value by then.
        throw new InvalidOperationException("Nu am găsit folderul addons/amxmodx. Deschide în panoul Remote folderul principal al serverului și încearcă din nou.");
    }

    private async Task<string> SelectedConfigAsync()
    {
        await EnsureServerRootAsync();
        var selected = (ConfigBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "server.cfg";
        // Entries written as "addons/amxmodx/..." are remapped through Amxx so they follow the
        // detected prefix, including the cstrike layout.
        if (selected != "server.cfg") return selected.StartsWith("addons/amxmodx/", StringComparison.OrdinalIgnoreCase) ? Amxx(selected["addons/amxmodx/".Length..]) : Remote(selected);
        var common = Remote("cstrike/server.cfg");
        // server.cfg prefers the copy under cstrike and falls back to the one at the server root
        // when that is absent.
        return await client!.FileExists(common) ? common : Remote("server.cfg");
    }

    private void RefreshBackups() => BackupsGrid.ItemsSource = BackupService.List();
    private void RefreshBackups_Click(object sender, RoutedEventArgs e) => RefreshBackups();

    private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on a selected backup row and only after the user answers Yes.
        if (!Connected() || BackupsGrid.SelectedItem is not BackupEntry entry) return;
        if (MessageBox.Show($"Restaurezi {entry.RemotePath}?", "Restore", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            await BackupService.RestoreAsync(client!, entry);
            MessageBox.Show("Backup restaurat.", "PelmeTo.Ro");
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
    }

    private void DeleteBackup_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsGrid.SelectedItem is BackupEntry entry) { if (!BackupService.Delete(entry)) ToastService.Show(this, "Backup-ul nu a putut fi șters.", true); RefreshBackups(); }
    }

    private async void LoadPlugins_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadPluginsAsync();
        }
        catch (Exception exception)
        {
            ToastService.Show(this, exception.Message, true);
        }
    }

    /// <summary>
    /// Rebuilds the plugin grid from plugins.ini, marking each plugin as installed or missing by
    /// whether the plugins folder holds a file of that name, ignoring case.
    /// </summary>
    private async Task LoadPluginsAsync()
    {
        if (!Connected()) return;
        await EnsureServerRootAsync();
        plugins.Clear();
        var ini = Amxx("configs/plugins.ini");
        var temp = Path.GetTempFileName();
        try
        {
            await client!.DownloadFile(temp, ini, FtpLocalExists.Overwrite, FtpVerify.None);
            var installed = (await client.GetListing(Amxx("plugins")))
                .Where(i => i.Type == FtpObjectType.File).Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in await File.ReadAllLinesAsync(temp))
            {
                var trimmed = raw.Trim();
                // Blank lines and "//" comments are not plugin entries and are skipped.
                if (trimmed.Length == 0 || trimmed.StartsWith("//")) continue;
                bool enabled = !trimmed.StartsWith(';');
                // A leading ";" marks a disabled plugin; the name is the first token after the
                // semicolons, e.g. "; admin.amxx debug" yields "admin.amxx", disabled.
                var name = trimmed.TrimStart(';').Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                // Lines whose first token does not end in .amxx are ignored.
                if (name?.EndsWith(".amxx", StringComparison.OrdinalIgnoreCase) == true)
                    plugins.Add(new PluginRow(name, enabled, installed.Contains(name) ? "Installed" : "Missing"));
            }
        }
        finally { File.Delete(temp); }
    }

    private async void TogglePlugin_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected() || PluginsGrid.SelectedItem is not PluginRow selected) return;
        var temp = Path.GetTempFileName();
        try
        {
            await EnsureServerRootAsync();
            var ini = Amxx("configs/plugins.ini");
            // Backs up plugins.ini before any change so the Backups tab can restore it.
            await BackupService.CreateAsync(client!, ini);
            await client!.DownloadFile(temp, ini, FtpLocalExists.Overwrite, FtpVerify.None);
            var lines = await File.ReadAllLinesAsync(temp);
            for (var index = 0; index < lines.Length; index++)
                if (lines[index].TrimStart(';', ' ', '\t').StartsWith(selected.Name, StringComparison.OrdinalIgnoreCase))
                    lines[index] = selected.Enabled ? ";" + lines[index].TrimStart(';') : lines[index].TrimStart(';');
            await File.WriteAllLinesAsync(temp, lines);
            await client.UploadFile(temp, ini, FtpRemoteExists.Overwrite, true, FtpVerify.None);
            // Reloads so the grid shows the state now stored on the server.
            await LoadPluginsAsync();
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
        finally { File.Delete(temp); }
    }

    private async void InstallSma_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        try { await EnsureServerRootAsync(); }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); return; }
        var dialog = new OpenFileDialog { Filter = "Pawn source|*.sma" };
        if (dialog.ShowDialog() != true) return;
        // A unique work folder holds a copy of the source and the downloaded plugins.ini so
        // everything can be removed in one delete afterwards.
        var work = Path.Combine(Path.GetTempPath(), "pelmeto-install-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var source = Path.Combine(work, Path.GetFileName(dialog.FileName));
        File.Copy(dialog.FileName, source);
        try
        {
            var result = await AmxxCompilerService.CompileAsync(source);
            // On compile failure the compiler output is shown and nothing is uploaded; the finally
            // block still removes the work folder.
            if (!result.Success) { MessageBox.Show(result.Output, "Compile errors"); return; }
            var pluginName = Path.GetFileName(result.AmxxPath);
            await client!.UploadFile(result.AmxxPath, Amxx("plugins/" + pluginName), FtpRemoteExists.Overwrite, true, FtpVerify.None);
            var iniPath = Amxx("configs/plugins.ini");
            // The compiled plugin is already uploaded at this point; the backup covers only
            // plugins.ini, which is about to be edited.
            await BackupService.CreateAsync(client, iniPath);
            var ini = Path.Combine(work, "plugins.ini");
            await client.DownloadFile(ini, iniPath, FtpLocalExists.Overwrite, FtpVerify.None);
            // Looks for any line naming the plugin, commented out or not and ignoring case, e.g.
            // "; foo.amxx debug" counts, so only plugins with no line at all get appended.
            if (!Regex.IsMatch(await File.ReadAllTextAsync(ini), $@"(?im)^\s*;?\s*{Regex.Escape(pluginName)}\b"))
            {
                await File.AppendAllTextAsync(ini, Environment.NewLine + pluginName);
                await client.UploadFile(ini, iniPath, FtpRemoteExists.Overwrite, true, FtpVerify.None);
            }
            MessageBox.Show(pluginName + " a fost compilat, urcat și activat.", "PelmeTo.Ro");
            await LoadPluginsAsync();
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
        finally { try { Directory.Delete(work, true); } catch { } }
    }

    /// <summary>
    /// Works entirely on local files and needs no FTP connection.
    /// </summary>
    private void VerifyModules_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Pawn source|*.sma" };
        if (dialog.ShowDialog() != true) return;
        var source = File.ReadAllText(dialog.FileName);
        var includes = Regex.Matches(source, @"(?m)^\s*#include\s*[<""]([^>""]+)").Select(m => m.Groups[1].Value).Distinct();
        // Each include name gets ".inc" unless it already ends with it, then is looked up in the
        // Tools/amxx/include folder next to the application.
        var missing = includes.Where(x => !File.Exists(Path.Combine(AppContext.BaseDirectory, "Tools", "amxx", "include", x.EndsWith(".inc") ? x : x + ".inc"))).ToList();
        MessageBox.Show(missing.Count == 0 ? "Toate include-urile sunt disponibile." : "Lipsesc:\n" + string.Join("\n", missing), "Verify modules");
    }

    private async void Compare_Click(object sender, RoutedEventArgs e)
    {
        try { await CompareAsync(); }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
    }

    /// <summary>
    /// Compares only the top-level files of the local folder and of currentRemote, not of the
    /// detected server root.
    /// </summary>
    private async Task CompareAsync()
    {
        if (!Connected()) return;
        comparisons.Clear();
        var local = new DirectoryInfo(localPath).EnumerateFiles().ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        var remote = (await client!.GetListing(currentRemote)).Where(x => x.Type == FtpObjectType.File).ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        // Walks the case-insensitive union of both name sets in sorted order so every file appears
        // once.
        foreach (var name in local.Keys.Union(remote.Keys, StringComparer.OrdinalIgnoreCase).Order())
        {
            local.TryGetValue(name, out var localFile); remote.TryGetValue(name, out var remoteFile);
            // State rests on byte size alone: 1200 B locally and 1200 B remotely gives "Same size"
            // even if contents differ.
            var state = localFile == null ? "Remote only" : remoteFile == null ? "Local only" : localFile.Length == remoteFile.Size ? "Same size" : "Different";
            comparisons.Add(new CompareRow(name, localFile?.FullName, remoteFile?.FullName, localFile == null ? "--" : $"{localFile.Length} B", remoteFile == null ? "--" : $"{remoteFile.Size} B", state));
        }
    }

    private async void SyncUpload_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        // Uploads every row with a local file that is not "Same size", i.e. "Local only" and
        // "Different"; "Remote only" rows are skipped because LocalPath is null.
        try
        {
            foreach (var item in comparisons.Where(x => x.LocalPath != null && x.State != "Same size"))
                await client!.UploadFile(item.LocalPath!, currentRemote.TrimEnd('/') + "/" + item.Name, FtpRemoteExists.Overwrite, true, FtpVerify.None);
            // Re-runs the comparison so the grid reflects the files after syncing; without an earlier
            // Compare the grid is empty and nothing is sent.
            await CompareAsync();
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
    }

    private async void SyncDownload_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        // Mirror of the upload: "Remote only" and "Different" rows are downloaded into the local
        // folder, overwriting local copies.
        try
        {
            foreach (var item in comparisons.Where(x => x.RemotePath != null && x.State != "Same size"))
                await client!.DownloadFile(Path.Combine(localPath, item.Name), item.RemotePath!, FtpLocalExists.Overwrite, FtpVerify.None);
            await CompareAsync();
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
    }

    private async void LoadConfig_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        var temp = Path.GetTempFileName();
        try
        {
            // The resolved path is kept, once its text is in the editor, so the matching Save writes
            // back to the same remote file.
            var path = await SelectedConfigAsync();
            await client!.DownloadFile(temp, path, FtpLocalExists.Overwrite, FtpVerify.None);
            ConfigEditor.Text = await File.ReadAllTextAsync(temp);
            loadedConfigPath = path;
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
        finally { File.Delete(temp); }
    }

    private async void SaveConfig_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        var temp = Path.GetTempFileName();
        try
        {
            // When nothing was loaded, Save resolves the target from the current combo selection.
            loadedConfigPath ??= await SelectedConfigAsync();
            await BackupService.CreateAsync(client!, loadedConfigPath);
            // Writes UTF-8 without a byte order mark.
            await File.WriteAllTextAsync(temp, ConfigEditor.Text, new UTF8Encoding(false));
            await client!.UploadFile(temp, loadedConfigPath, FtpRemoteExists.Overwrite, true, FtpVerify.None);
            MessageBox.Show("Configurația a fost salvată cu backup.", "PelmeTo.Ro");
            RefreshBackups();
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
        finally { File.Delete(temp); }
    }

    private void GenerateAdmin_Click(object sender, RoutedEventArgs e)
    {
        // Harvests roles from comment lines such as "; [VIP] abc" or "; [VIP] Acces FTP abc",
        // taking 1 to 26 lowercase flag letters; duplicate role names keep their first occurrence.
        var roles = Regex.Matches(ConfigEditor.Text, @"(?im)^\s*;\s*\[([^\]]+)\]\s*(?:Acces\s+FTP\s+)?([a-z]{1,26})\s*$")
            .Select(m => new AdminRole(m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()))
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToList();
        // Falls back to a built-in role set when the editor text defines none.
        if (roles.Count == 0) roles = [new("OWNER", "abcdefghijklmnopqrstux"), new("ADMIN", "bcdefijm"),
            new("MOD", "bcdefghijm"), new("HELPER", "bcfeij"), new("VIP", "bcfeijoqrt"), new("SLOT", "b")];
        var dialog = new AdminGeneratorWindow(roles) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.GeneratedLine)) return;
        // Adds a line break first only when the text does not already end with one, so the
        // generated line always starts on its own line.
        ConfigEditor.AppendText((ConfigEditor.Text.EndsWith('\n') ? "" : Environment.NewLine) + dialog.GeneratedLine + Environment.NewLine);
        ConfigEditor.ScrollToEnd();
    }

    private void CheckCvars_Click(object sender, RoutedEventArgs e)
    {
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var duplicates = new List<string>();
        // Splitting on "\n" leaves "\r" on CRLF lines; Trim on the next line removes it.
        var lines = ConfigEditor.Text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            // The first token of each line is treated as the setting name; blank lines give null
            // and are skipped with comments.
            var cvar = lines[i].Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (cvar == null || cvar.StartsWith("//") || cvar.StartsWith(';')) continue;
            if (!seen.TryAdd(cvar, i + 1)) duplicates.Add($"{cvar} (linia {i + 1})");
        }
        MessageBox.Show(duplicates.Count == 0 ? "Nu au fost găsite CVAR-uri duplicate." : "Duplicate:\n" + string.Join("\n", duplicates), "CVAR Check");
    }

    private async void RconPreset_Click(object sender, RoutedEventArgs e)
    {
        // Maps the two known captions to commands; any other caption, including the third preset
        // button, falls to the changelevel command.
        RconCommand.Text = (sender as Button)?.Content?.ToString() switch { "STATUS" => "status", "RESTART 1" => "sv_restart 1", _ => "changelevel de_dust2" };
        await SendRconAsync();
    }

    private async void SendRcon_Click(object sender, RoutedEventArgs e) => await SendRconAsync();

    private async void RconCommand_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await SendRconAsync();
    }

    private async Task SendRconAsync()
    {
        // A non-numeric port or blank command sends nothing and shows nothing.
        if (!int.TryParse(RconPort.Text, out var port) || string.IsNullOrWhiteSpace(RconCommand.Text)) return;
        try
        {
            // Echoes the command before awaiting the reply, and errors are appended to the same
            // output rather than shown as a dialog.
            RconOutput.AppendText("> " + RconCommand.Text + "\n");
            var response = await RconClient.ExecuteAsync(RconHost.Text.Trim(), port, RconPassword.Password, RconCommand.Text.Trim());
            RconOutput.AppendText(response + "\n\n");
            RconOutput.ScrollToEnd();
        }
        catch (Exception exception) { RconOutput.AppendText("ERROR: " + exception.Message + "\n"); }
    }

    private void SaveRcon_Click(object sender, RoutedEventArgs e)
    {
        // Saving needs a stored profile to attach to and a numeric port.
        if (profileId == null || !int.TryParse(RconPort.Text, out var port))
        {
            MessageBox.Show("Salvează mai întâi conexiunea FTP.", "PelmeTo.Ro");
            return;
        }
        var profile = ConnectionProfileStore.LoadAll().FirstOrDefault(x => x.Id == profileId);
        if (profile == null) return;
        // Writes a copy of the stored profile with only the RCON port and password replaced; a
        // profile id with no match returns without saving.
        ConnectionProfileStore.Save(profile with { RconPort = port, RconPassword = RconPassword.Password });
        MessageBox.Show("Parola RCON a fost salvată criptat pentru această conexiune.", "PelmeTo.Ro");
    }


    private async void MonitorRefresh_Click(object sender, RoutedEventArgs e) => await RefreshMonitorAsync();

    private async Task RefreshMonitorAsync()
    {
        // Skips when a refresh is already in flight or the port field is not a number.
        if (monitorBusy || !int.TryParse(RconPort.Text, out var port)) return;
        monitorBusy = true;
        try
        {
            var (info, queryPlayers) = await GoldSrcQueryClient.QueryAsync(RconHost.Text.Trim(), port);
            MonitorStatus.Text = "RUNNING"; MonitorStatus.Foreground = Brushes.LimeGreen;
            MonitorPing.Text = $"{info.PingMs} ms"; MonitorMap.Text = info.Map; MonitorPlayers.Text = $"{info.Players} / {info.MaxPlayers}";
            players.Clear();
            // Query rows carry "query" as their SteamId, which the kick and ban handlers use to
            // tell them from RCON rows.
            foreach (var playerInfo in queryPlayers) players.Add(new ServerPlayer(playerInfo.Index.ToString(), playerInfo.Name, "query", playerInfo.Score.ToString(), "--"));

            // With a password, RCON status output replaces the query rows, but only when at least
            // one player parsed, so a failed parse keeps the query list.
            if (!string.IsNullOrWhiteSpace(RconPassword.Password))
            try
            {
                var parsed = ParseStatusPlayers(await RconClient.ExecuteAsync(RconHost.Text.Trim(), port, RconPassword.Password, "status"));
                if (parsed.Count > 0)
                {
                    players.Clear();
                    foreach (var player in parsed) players.Add(player);
                }
            }
            catch (Exception ex) { RconOutput.AppendText("RCON status: " + ex.Message + "\n"); }
        }
        catch (Exception exception)
        {
            MonitorStatus.Text = "OFFLINE";
            MonitorStatus.Foreground = Brushes.IndianRed;
            MonitorPing.Text = "--";
            RconOutput.AppendText("MONITOR: " + exception.Message + "\n");
        }
        finally { monitorBusy = false; }
    }

    private async void KickPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (PlayersGrid.SelectedItem is not ServerPlayer player) return;
        // Query rows have no server user id, so they are kicked by quoted name with quotes
        // stripped; RCON rows are kicked by "#" plus the user id.
        var selector = player.SteamId == "query" ? "\"" + player.Name.Replace("\"", "") + "\"" : "#" + player.UserId;
        await ExecuteAdminCommandAsync("kick " + selector, "Kick: " + player.Name);
    }

    private async void BanPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (PlayersGrid.SelectedItem is not ServerPlayer player) return;
        // Bans need a SteamID, which only rows parsed from RCON status carry.
        if (player.SteamId == "query") { MessageBox.Show("Pentru Ban trebuie parola RCON corectă, ca să fie citit SteamID-ul jucătorului.", "PelmeTo.Ro"); return; }
        var reason = PromptDialog.Show(this, "Ban temporar • Motiv", "Motivul banului:", "Nerespectarea regulamentului")?.Trim();
        if (string.IsNullOrWhiteSpace(reason)) return;
        // A cancelled prompt, non-numeric text or a value below 1 stops the ban.
        if (!int.TryParse(PromptDialog.Show(this, "Ban temporar • Durată", "Durată în minute:", "30"), out var minutes) || minutes < 1)
        {
            MessageBox.Show("Durata trebuie să fie un număr mai mare decât 0.", "PelmeTo.Ro");
            return;
        }
        // Quotes become apostrophes and semicolons commas, so the reason cannot close the quoted
        // kick argument or split the semicolon-joined command, e.g. "spam; ads" becomes "spam,
        // ads".
        var safeReason = reason.Replace("\"", "'").Replace(";", ",");
        if (!ModernDialog.Confirm(this, $"Jucător: {player.Name}\nSteamID: {player.SteamId}\nDurată: {minutes} minute\nMotiv: {safeReason}",
                "Confirmă banul temporar"))
            return;
        // Sends the ban, the kick and writeid as one semicolon-joined RCON command.
        await ExecuteAdminCommandAsync($"banid {minutes} {player.SteamId};kick #{player.UserId} \"{safeReason}\";writeid",
            $"Ban {minutes} minute: {player.Name} • {safeReason}");
    }

    private async void PermanentBan_Click(object sender, RoutedEventArgs e)
    {
        if (PlayersGrid.SelectedItem is not ServerPlayer player) return;
        if (player.SteamId == "query") { MessageBox.Show("Pentru Ban trebuie parola RCON corectă, ca să fie citit SteamID-ul jucătorului.", "PelmeTo.Ro"); return; }
        if (MessageBox.Show("Ban permanent pentru " + player.Name + "?", "PelmeTo.Ro", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await ExecuteAdminCommandAsync($"banid 0 {player.SteamId} kick;writeid", "Ban permanent: " + player.Name);
    }

    /// <summary>
    /// Logs the label with the server reply and then refreshes the monitor so the grid drops kicked
    /// players; the refresh is skipped if one is already running.
    /// </summary>
    private async Task ExecuteAdminCommandAsync(string command, string label)
    {
        if (!int.TryParse(RconPort.Text, out var port)) return;
        try
        {
            var response = await RconClient.ExecuteAsync(RconHost.Text.Trim(), port, RconPassword.Password, command);
            RconOutput.AppendText(label + "\n" + response + "\n");
            await RefreshMonitorAsync();
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "RCON"); }
    }

    /// <summary>
    /// Extracts players from "status" output; only lines starting with "#" and holding a quoted
    /// name are considered, after CR characters are removed.
    /// </summary>
    private static List<ServerPlayer> ParseStatusPlayers(string response)
    {
        var players = new List<ServerPlayer>();

        foreach (var raw in response.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();

            if (!line.StartsWith('#') || !line.Contains('"'))
                continue;

            // Layout with a user id after the name, e.g. #1 "Player" 15 STEAM_0:0:1 7 03:10 40
            // gives user id 15, SteamID STEAM_0:0:1, score 7, skips 03:10 and keeps 40 as the last
            // field.
            var match = Regex.Match(
                line,
                @"^#\s*\d+\s+""([^""]+)""\s+(\d+)\s+(\S+)\s+(-?\d+)\s+\S+\s+(\d+)");

            if (match.Success)
            {
                players.Add(new ServerPlayer(
                    match.Groups[2].Value,
                    match.Groups[1].Value,
                    match.Groups[3].Value,
                    match.Groups[4].Value,
                    match.Groups[5].Value
                ));
                continue;
            }

            // Fallback for lines with no number after the name: the slot number after "#" becomes
            // the user id, e.g. #3 "Player" STEAM_0:0:1 4 05:00 60 gives user id 3.
            match = Regex.Match(
                line,
                @"^#\s*(\d+)\s+""([^""]+)""\s+(\S+)\s+(-?\d+)\s+\S+\s+(\d+)");

            if (match.Success)
            {
                players.Add(new ServerPlayer(
                    match.Groups[1].Value,
                    match.Groups[2].Value,
                    match.Groups[3].Value,
                    match.Groups[4].Value,
                    match.Groups[5].Value
                ));
            }
        }

        // Lines matching neither layout are dropped, so output with no player lines returns an
        // empty list.
        return players;
    }
}
