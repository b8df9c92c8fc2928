/*
 * Fetches a JSON version manifest at startup and compares it with the running entry assembly's
 * version. When the manifest names a newer version, it starts a patcher executable beside the
 * client and shuts the application down. Any failure along the way is swallowed, so startup
 * continues unchanged.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace TorvaNor;

/// <summary>
/// Shape of the manifest JSON, matched case-insensitively. A missing Mandatory or Notes takes the
/// record defaults.
/// </summary>
internal sealed record UpdateManifest(string Version, string Url, string Sha256, bool Mandatory = true, string Notes = "");

internal static class UpdateService
{
    public const string DefaultManifestUrl = "https://www.updates.example/downloads/update.json";

    public static async Task CheckAndLaunchAsync(MainWindow owner)
    {
        // Any argument starting with a double dash skips the whole check.
        if (Environment.GetCommandLineArgs().Any(x => x.StartsWith("--", StringComparison.Ordinal)))
        {
            return;
        }

        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(4) };
            string json = await http.GetStringAsync(DefaultManifestUrl);
            UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A null manifest or an unparsable version such as "v2" ends the check silently.
            if (manifest is null || !Version.TryParse(manifest.Version, out Version? latest))
            {
                return;
            }

            Version current = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            if (latest <= current)
            {
                return;
            }

            string patcher = Path.Combine(AppContext.BaseDirectory, "PelmeTo.AutoPatcher.exe");
            if (!File.Exists(patcher))
            {
                ModernDialog.Error(owner, $"Este disponibilă versiunea {latest}, dar PelmeTo.AutoPatcher.exe lipsește de lângă client.\n\nCopiază patcherul lângă executabil și pornește-l.", "Actualizare necesară");
                return;
            }

            ModernDialog.Info(owner, $"Versiunea {latest} este disponibilă.\n\nClientul se va închide, iar AutoPatcher va instala automat actualizarea.", "Actualizare PelmeTo.Ro");
            string clientPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "PelmeTo.FtpClient.exe");
            // The patcher receives this process id, the executable path and the manifest URL as
            // quoted arguments.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(patcher, $"--pid {Environment.ProcessId} --target \"{clientPath}\" --manifest \"{DefaultManifestUrl}\"")
            {
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
            Application.Current.Shutdown();
        }
        catch
        {
            // Updater indisponibil: clientul trebuie să rămână pornibil.
        }
    }
}
