/*
 * Runs one update pass each time the window loads or the user asks for a recheck. It reads the
 * installed executable's version, fetches a JSON manifest and compares the two versions. When the
 * manifest's version is newer, it may wait for a given process to exit. It then streams the HTTPS
 * download into a side file with live progress, checks its SHA-256 against the manifest, swaps the
 * file into place, starts it and shuts the application down. The _busy flag and the disabled Check
 * button keep a second pass from overlapping a running one, and SetWorking, SetSuccess and
 * SetError repaint the status widgets as a group between steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace MellaRen;

public partial class MainWindow : Window
{
    private const string DefaultManifest = "https://www.pelmeto.example/downloads/update.json";
    private const string ForumUrl = "https://www.pelmeto.example/forum";
    private bool _busy;
    /// <summary>
    /// The first element is the program path, so a flag given as the last argument, with no value
    /// after it, makes StringArg return null.
    /// </summary>
    private readonly string[] _args = Environment.GetCommandLineArgs();
    private string _target = "";
    private string _manifestUrl = "";

    public MainWindow()
    {
        InitializeComponent();
        // A missing --target falls back to the executable name beside this program. A missing or
        // non-numeric --pid gives 0, which skips the wait for the client to close.
        Loaded += async (_, _) =>
        {
            _target = StringArg(_args, "--target") ?? Path.Combine(AppContext.BaseDirectory, "PelmeTo.FtpClient.exe");
            _manifestUrl = StringArg(_args, "--manifest") ?? DefaultManifest;
            await RunAsync(IntArg(_args, "--pid"));
        };
    }

    private async Task RunAsync(int pid = 0)
    {
        // Loaded and Check_Click both enter here; the finally block below always clears the flag
        // once a pass has started.
        if (_busy) return;
        _busy = true; CheckButton.IsEnabled = false;
        // The launch button depends only on the target existing, so it can show before the check
        // finishes.
        LaunchButton.Visibility = File.Exists(_target) ? Visibility.Visible : Visibility.Collapsed;
        SetWorking("Se verifică actualizările...", "Conectare la serverul de actualizări PelmeTo.Ro.");

        try
        {
            var installed = ReadInstalledVersion(_target);
            InstalledVersionText.Text = installed?.ToString(3) ?? "Neinstalat";

            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            StatusText.Text = "Se citește manifestul...";
            var manifestText = await http.GetStringAsync(_manifestUrl);
            // Case-insensitive matching lets keys such as "version" or "VERSION" bind; a JSON
            // literal null becomes an error.
            var manifest = System.Text.Json.JsonSerializer.Deserialize<Manifest>(manifestText, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidOperationException("Manifestul de actualizare nu este valid.");
            var online = ParseVersion(manifest.Version) ?? throw new InvalidOperationException("Versiunea din manifest nu este validă.");
            OnlineVersionText.Text = online.ToString(3);
            NotesText.Text = string.IsNullOrWhiteSpace(manifest.Notes) ? "Actualizare oficială PelmeTo.Ro FTP Client." : manifest.Notes;

            if (installed is not null && installed >= online)
            {
                SetSuccess("EȘTI LA ZI", "PelmeTo.Ro FTP Client " + installed.ToString(3) + " este cea mai nouă versiune.");
                return;
            }

            // Only absolute https addresses pass. The check runs before the wait, so a bad
            // manifest never makes the user close the client for nothing.
            if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps)
                throw new InvalidOperationException("Adresa executabilului trebuie să folosească HTTPS.");

            if (pid > 0)
            {
                SetWorking("Se așteaptă închiderea clientului...", "Fișierele vor fi înlocuite imediat ce FTP Client se închide.");
                try
                {
                    using var process = System.Diagnostics.Process.GetProcessById(pid);
                    // GetProcessById throws ArgumentException when no process has that id, meaning
                    // it already exited, and that case carries on. After 40 seconds the wait turns
                    // into a message asking the user to close it.
                    await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(40));
                }
                catch (ArgumentException) { }
                catch (TimeoutException) { throw new InvalidOperationException("Clientul FTP nu s-a închis. Închide-l și apasă VERIFICĂ DIN NOU."); }
            }

            await DownloadAndInstallAsync(http, downloadUri, manifest);
            SetSuccess("ACTUALIZARE FINALIZATĂ", "Versiunea " + online.ToString(3) + " a fost instalată. Clientul pornește acum.");
            InstalledVersionText.Text = online.ToString(3);
            // The short pause leaves the success message readable before the window shuts down.
            await Task.Delay(1200);
            StartClient();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            SetError("ACTUALIZAREA NU A REUȘIT", FriendlyMessage(ex));
        }
        finally
        {
            _busy = false;
            CheckButton.IsEnabled = true;
        }
    }

    private async Task DownloadAndInstallAsync(System.Net.Http.HttpClient http, Uri downloadUri, Manifest manifest)
    {
        // The temp and backup files sit beside the target, so File.Replace works within one
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(_target) ?? AppContext.BaseDirectory);
        var temp = _target + ".download";
        var backup = _target + ".previous";
        // A leftover .download file must go, because FileMode.CreateNew below throws if the file
        // exists.
        if (File.Exists(temp)) File.Delete(temp);

        StatusText.Text = "Se descarcă versiunea " + manifest.Version + "...";
        FooterStatus.Text = "Descărcare în curs";
        // ResponseHeadersRead returns once the headers arrive, so the body streams in chunks and
        // progress can update per chunk instead of after a full buffer.
        using (var response = await http.GetAsync(downloadUri, System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, true);
            var buffer = new byte[81_920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                // Without a positive Content-Length, the bar stays at 0 and shows "...". For
                // example, 5,242,880 of 20,971,520 bytes gives 25 and a detail of 5.0 of 20.0 MB.
                var percent = total is > 0 ? received * 100d / total.Value : 0;
                DownloadProgress.Value = percent;
                PercentText.Text = total is > 0 ? percent.ToString("0") + "%" : "...";
                DetailText.Text = total is > 0 ? (received / 1_048_576d).ToString("0.0") + " MB din " + (total.Value / 1_048_576d).ToString("0.0") + " MB"
                    : (received / 1_048_576d).ToString("0.0") + " MB descărcați";
            }
        }

        // The download streams are disposed at the end of the using block above, so the file is
        // flushed and closed before it is reopened for hashing.
        StatusText.Text = "Se verifică integritatea SHA-256...";
        FooterStatus.Text = "Verificare securitate";
        string actual;
        await using (var hashStream = File.OpenRead(temp))
        {
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(hashStream);
            actual = Convert.ToHexString(hash);
        }
        // The manifest hash is compared ignoring case and spaces, and a mismatched file is deleted
        // so no unverified copy stays behind.
        if (!actual.Equals(manifest.Sha256.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidOperationException("Semnătura SHA-256 nu corespunde. Actualizarea a fost anulată pentru siguranță.");
        }

        StatusText.Text = "Se instalează actualizarea...";
        try
        {
            // An old backup is cleared first. File.Replace moves the current target to the backup
            // and the temp file into place, and the backup is then deleted. A locked file raises
            // IOException, which becomes the retry message.
            if (File.Exists(backup)) File.Delete(backup);
            if (File.Exists(_target)) File.Replace(temp, _target, backup); else File.Move(temp, _target);
            if (File.Exists(backup)) File.Delete(backup);
        }
        catch (IOException) { throw new InvalidOperationException("Fișierul FTP Client este folosit. Închide aplicația și apasă VERIFICĂ DIN NOU."); }
    }

    private void SetWorking(string title, string detail)
    {
        StatusText.Text = title; DetailText.Text = detail; PercentText.Text = "0%";
        DownloadProgress.Value = 0; DownloadProgress.Foreground = Brush("#F1253A");
        StatusDot.Fill = Brush("#F1253A"); FooterStatus.Text = "Verificare actualizare";
    }

    private void SetSuccess(string title, string detail)
    {
        StatusText.Text = title; DetailText.Text = detail; PercentText.Text = "100%";
        DownloadProgress.Value = 100; DownloadProgress.Foreground = Brush("#32D3A8");
        StatusDot.Fill = Brush("#32D3A8"); FooterStatus.Text = "Client actualizat";
        LaunchButton.Visibility = File.Exists(_target) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetError(string title, string detail)
    {
        StatusText.Text = title; DetailText.Text = detail; PercentText.Text = "EROARE";
        DownloadProgress.Foreground = Brush("#F1253A"); StatusDot.Fill = Brush("#F1253A");
        FooterStatus.Text = "Verificare eșuată";
    }

    private static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
    /// <summary>
    /// Network failures get a generic message. Other exceptions show their own text, which for the
    /// checks above is already meant for the user.
    /// </summary>
    private static string FriendlyMessage(Exception ex) => ex is System.Net.Http.HttpRequestException
        ? "Serverul de actualizări nu poate fi contactat. Verifică internetul și încearcă din nou."
        : ex.Message;

    private void StartClient()
    {
        if (!File.Exists(_target))
            throw new FileNotFoundException("FTP Client nu a fost găsit.", _target);
        // The working directory is the target's folder, so paths the client resolves relative to
        // itself still work.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_target) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(_target) ?? AppContext.BaseDirectory });
    }

    /// <summary>
    /// Passes pid 0, so a manual recheck never waits on a process. RunAsync catches its own
    /// exceptions, which keeps this async void handler from throwing.
    /// </summary>
    private async void Check_Click(object sender, RoutedEventArgs e) => await RunAsync();
    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        // The window closes only if the start succeeded.
        try { StartClient(); Close(); }
        catch (Exception x) { SetError("CLIENTUL NU A PORNIT", x.Message); }
    }
    private void Forum_Click(object sender, RoutedEventArgs e) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ForumUrl) { UseShellExecute = true });
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static Version? ReadInstalledVersion(string path)
    {
        if (!File.Exists(path)) return null;
        var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
        // ProductVersion is tried first; FileVersion is used when ProductVersion holds no digits.
        return ParseVersion(info.ProductVersion) ?? ParseVersion(info.FileVersion);
    }

    private static Version? ParseVersion(string? value)
    {
        var match = System.Text.RegularExpressions.Regex.Match(value ?? "", @"\d+(?:\.\d+){0,3}");
        if (!match.Success) return null;
        var parts = match.Value.Split('.').Select(int.Parse).ToList();
        while (parts.Count < 4) parts.Add(0);
        return new Version(parts[0], parts[1], parts[2], parts[3]);
    }

    private static int IntArg(string[] args, string key) => int.TryParse(StringArg(args, key), out var value) ? value : 0;
    private static string? StringArg(string[] args, string key)
    {
        var i = Array.FindIndex(args, x => x.Equals(key, StringComparison.OrdinalIgnoreCase));
        // Matches the key ignoring case and returns the next argument, so
        // ["app.exe","--PID","1234"] gives "1234".
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// JSON properties bind by name to these constructor parameters.
    /// </summary>
    private sealed record Manifest(string Version, string Url, string Sha256, bool Mandatory = true, string Notes = "");
}
