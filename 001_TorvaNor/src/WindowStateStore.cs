/*
 * Keeps a WPF window's normal bounds and maximized flag as JSON under the local application data
 * folder, where Restore applies them and Save writes them. Both catch every exception, so a
 * missing or unreadable file leaves the window's defaults in place.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace TorvaNor;

internal static class WindowStateStore
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeTo", "FtpClient", "window.json");

    public static void Restore(Window window)
    {
        try
        {
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath));
            if (state is null) return;

            window.Width = Math.Max(window.MinWidth, state.Width);
            window.Height = Math.Max(window.MinHeight, state.Height);
            // The saved position is applied only when its top-left corner lies inside the virtual
            // screen, so a window saved on a monitor that is no longer attached opens at its
            // default location.
            if (state.Left >= SystemParameters.VirtualScreenLeft && state.Top >= SystemParameters.VirtualScreenTop
                && state.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
                && state.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
            {
                window.Left = state.Left;
                window.Top = state.Top;
                // Manual placement is needed for WPF to honour the assigned Left and Top.
                window.WindowStartupLocation = WindowStartupLocation.Manual;
            }
            if (state.Maximized) window.WindowState = WindowState.Maximized;
        }
        catch { }
    }

    public static void Save(Window window)
    {
        try
        {
            // RestoreBounds holds the normal-state bounds even while the window is maximized, so
            // un-maximizing after a restore returns to the earlier size.
            var bounds = window.RestoreBounds;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new State(bounds.Left, bounds.Top, bounds.Width, bounds.Height, window.WindowState == WindowState.Maximized)));
        }
        catch { }
    }

    private sealed record State(double Left, double Top, double Width, double Height, bool Maximized);
}
