/*
 * Code-behind for the client's main window: one FTP connection made from the connection row or a
 * saved profile, a local and a remote pane, and one transfer queue that runs its items in order on
 * that connection. Remote files open in EditorWindow and are backed up before the edited text is
 * uploaded. Server detection and the server tools window work on the same connection and the
 * folders the panes show.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using FluentFTP;

namespace TorvaNor;

public partial class MainWindow : Window
{
    private AsyncFtpClient? client;
    private string localPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    private string remotePath = "/";
    private readonly ObservableCollection<TransferItem> transfers = [];
    /// <summary>
    /// Set while the queue runs, so a second upload or download only adds to it; cancels the
    /// running transfer.
    /// </summary>
    private CancellationTokenSource? transferCancel;
    private bool transferring;

    public MainWindow()
    {
        InitializeComponent();
        WindowStateStore.Restore(this);
        TransfersGrid.ItemsSource = transfers;
        ProfileBox.ItemsSource = ConnectionProfileStore.LoadAll();
        LoadLocal(localPath);
        Closing += (_, _) => WindowStateStore.Save(this);
        Loaded += async (_, _) => await UpdateService.CheckAndLaunchAsync(this);
    }

    private bool Connected()
    {
        if (client?.IsConnected == true) return true;
        MessageBox.Show("Conectează-te la FTP pentru această funcție.", "PelmeTo.Ro"); return false;
    }

    /// <summary>
    /// Joins a name to the remote folder, e.g. "/cstrike" and "server.cfg" give "/cstrike/server.cfg".
    /// </summary>
    private string RemoteFile(string name) => remotePath.TrimEnd('/') + "/" + name;

    /// <summary>
    /// The stored copy of the chosen profile, so RCON values saved by the server tools are seen.
    /// </summary>
    private ConnectionProfile? SelectedProfile() => ProfileBox.SelectedItem is ConnectionProfile chosen
        ? ConnectionProfileStore.LoadAll().FirstOrDefault(x => x.Id == chosen.Id) ?? chosen : null;

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(PortBox.Text, out var port)) { MessageBox.Show("Portul trebuie să fie un număr.", "PelmeTo.Ro"); return; }
        try
        {
            if (client != null) { await client.Disconnect(); client.Dispose(); }
            client = new AsyncFtpClient(HostBox.Text.Trim(), UserBox.Text.Trim(), PasswordBox.Password, port);
            client.Config.EncryptionMode = (FtpEncryptionMode)SecurityBox.SelectedIndex;
            StatusText.Text = "Conectare...";
            await client.Connect();
            StatusText.Text = $"Conectat • {HostBox.Text.Trim()}";
            await LoadRemoteAsync(string.IsNullOrWhiteSpace(RemotePathBox.Text) ? "/" : RemotePathBox.Text.Trim());
        }
        catch (Exception exception)
        {
            StatusText.Text = "Deconectat";
            MessageBox.Show(exception.Message, "Conectare eșuată", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        if (client == null) return;
        try { await client.Disconnect(); } catch { }
        client.Dispose(); client = null;
        RemoteGrid.ItemsSource = null;
        StatusText.Text = "Deconectat";
    }

    private async void ProfileBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ProfileBox.SelectedItem is not ConnectionProfile profile) return;
        HostBox.Text = profile.Host; PortBox.Text = profile.Port.ToString(); UserBox.Text = profile.Username;
        PasswordBox.Password = profile.Password; SecurityBox.SelectedIndex = profile.Security;
        remotePath = RemotePathBox.Text = profile.RemotePath;
        if (Directory.Exists(profile.LocalPath)) LoadLocal(profile.LocalPath);
        await LoadRemoteAsync(profile.RemotePath);
    }

    private void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(PortBox.Text, out var port)) { MessageBox.Show("Portul trebuie să fie un număr.", "PelmeTo.Ro"); return; }
        var existing = SelectedProfile();
        var name = PromptDialog.Show(this, "Salvează profil", "Numele conexiunii:", existing?.Name ?? HostBox.Text.Trim())?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;
        // The same name keeps the chosen profile's id, so it is replaced; another name adds a new
        // profile. The RCON values come from the chosen profile.
        var profile = new ConnectionProfile(existing?.Name == name ? existing.Id : Guid.NewGuid().ToString("N"), name, HostBox.Text.Trim(), port,
            UserBox.Text.Trim(), PasswordBox.Password, SecurityBox.SelectedIndex, localPath, remotePath,
            existing?.RconPort ?? 27015, existing?.RconPassword ?? "");
        ConnectionProfileStore.Save(profile);
        var all = ConnectionProfileStore.LoadAll();
        ProfileBox.ItemsSource = all;
        ProfileBox.SelectedItem = all.FirstOrDefault(x => x.Id == profile.Id);
        ToastService.Show(this, $"Profilul „{name}” a fost salvat.");
    }

    /// <summary>
    /// Lists folders first, then files, each by name.
    /// </summary>
    private void LoadLocal(string path)
    {
        try
        {
            var folder = new DirectoryInfo(path);
            LocalGrid.ItemsSource = folder.EnumerateDirectories().OrderBy(x => x.Name).Cast<FileSystemInfo>()
                .Concat(folder.EnumerateFiles().OrderBy(x => x.Name)).Select(x => new LocalEntry(x)).ToList();
            localPath = LocalPathBox.Text = folder.FullName;
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); LocalPathBox.Text = localPath; }
    }

    private void LocalUp_Click(object sender, RoutedEventArgs e)
    {
        if (Directory.GetParent(localPath) is { } parent) LoadLocal(parent.FullName);
    }

    private void LocalPathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) LoadLocal(LocalPathBox.Text.Trim());
    }

    private void LocalGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (LocalGrid.SelectedItem is LocalEntry { IsDirectory: true } entry) LoadLocal(entry.FullPath);
    }

    /// <summary>
    /// Lists folders first, then files, each by name; does nothing while disconnected.
    /// </summary>
    private async Task LoadRemoteAsync(string path)
    {
        if (client?.IsConnected != true) return;
        try
        {
            var items = await client.GetListing(path);
            RemoteGrid.ItemsSource = items.Where(x => x.Name is not ("." or ".."))
                .OrderByDescending(x => x.Type == FtpObjectType.Directory).ThenBy(x => x.Name).Select(x => new RemoteEntry(x)).ToList();
            remotePath = RemotePathBox.Text = path;
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); RemotePathBox.Text = remotePath; }
    }

    private async void RemoteUp_Click(object sender, RoutedEventArgs e)
    {
        var trimmed = remotePath.TrimEnd('/');
        await LoadRemoteAsync(trimmed.LastIndexOf('/') > 0 ? trimmed[..trimmed.LastIndexOf('/')] : "/");
    }

    private async void RemotePathBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoadRemoteAsync(RemotePathBox.Text.Trim());
    }

    private async void RemoteGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RemoteGrid.SelectedItem is not RemoteEntry entry) return;
        if (entry.IsDirectory) await LoadRemoteAsync(RemoteFile(entry.Name));
        else await EditRemoteAsync(entry.Name);
    }

    /// <summary>
    /// Opens the remote file in the editor; a save backs the remote file up first and then uploads
    /// the edited text.
    /// </summary>
    private async Task EditRemoteAsync(string name)
    {
        if (!Connected()) return;
        var path = RemoteFile(name);
        var temp = Path.GetTempFileName();
        try
        {
            await client!.DownloadFile(temp, path, FtpLocalExists.Overwrite);
            var editor = new EditorWindow(name, await File.ReadAllTextAsync(temp)) { Owner = this };
            if (editor.ShowDialog() != true) return;
            await BackupService.CreateAsync(client, path);
            await File.WriteAllTextAsync(temp, editor.ResultText, new UTF8Encoding(false));
            await client.UploadFile(temp, path, FtpRemoteExists.Overwrite);
            ToastService.Show(this, $"{name} a fost salvat pe server, cu backup.");
            await LoadRemoteAsync(remotePath);
        }
        catch (Exception exception) { ToastService.Show(this, exception.Message, true); }
        finally { File.Delete(temp); }
    }

    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        foreach (var entry in LocalGrid.SelectedItems.OfType<LocalEntry>().Where(x => !x.IsDirectory))
            transfers.Add(new TransferItem(entry.Name, "Upload", entry.Size, entry.FullPath, RemoteFile(entry.Name)));
        await RunTransfersAsync();
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        foreach (var entry in RemoteGrid.SelectedItems.OfType<RemoteEntry>().Where(x => !x.IsDirectory))
            transfers.Add(new TransferItem(entry.Name, "Download", entry.Size, Path.Combine(localPath, entry.Name), RemoteFile(entry.Name)));
        await RunTransfersAsync();
    }

    /// <summary>
    /// Runs the queued items one at a time, since one FTP connection carries them all, then
    /// refreshes both panes.
    /// </summary>
    private async Task RunTransfersAsync()
    {
        if (transferring) return;
        transferring = true;
        try
        {
            while (transfers.FirstOrDefault(x => x.Status == "Queued") is { } item)
            {
                using var cancel = transferCancel = new CancellationTokenSource();
                item.Status = "Transferring";
                var progress = new Progress<FtpProgress>(item.Update);
                try
                {
                    var status = item.Direction == "Upload"
                        ? await client!.UploadFile(item.LocalPath!, item.RemotePath!, FtpRemoteExists.Overwrite, false, FtpVerify.None, progress, cancel.Token)
                        : await client!.DownloadFile(item.LocalPath!, item.RemotePath!, FtpLocalExists.Overwrite, FtpVerify.None, progress, cancel.Token);
                    if (status == FtpStatus.Failed) item.Fail(); else item.Complete();
                }
                catch (OperationCanceledException) { item.Cancel(); }
                catch { item.Fail(); }
                transferCancel = null;
            }
        }
        finally { transferring = false; }
        LoadLocal(localPath);
        await LoadRemoteAsync(remotePath);
    }

    private void CancelTransfers_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in transfers.Where(x => x.Status == "Queued")) item.Cancel();
        transferCancel?.Cancel();
    }

    private async void DetectServer_Click(object sender, RoutedEventArgs e)
    {
        if (!Connected()) return;
        try
        {
            StatusText.Text = "Detectare server...";
            var result = await ServerDetectionService.DetectAsync(client!, remotePath);
            StatusText.Text = $"Conectat • {HostBox.Text.Trim()}";
            MessageBox.Show(result.Summary, "Server • " + result.Root);
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "Detectare eșuată", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Each menu entry's tag is the index of the tab the window opens on.
    /// </summary>
    private void ServerTools_Click(object sender, RoutedEventArgs e)
    {
        var profile = SelectedProfile();
        new ServerToolsWindow(client!, remotePath, localPath, HostBox.Text.Trim(), profile?.Id, profile?.RconPort ?? 27015,
            profile?.RconPassword ?? "", int.Parse((string)((FrameworkElement)sender).Tag)) { Owner = this }.ShowDialog();
        LoadLocal(localPath);
    }
}
