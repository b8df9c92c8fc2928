/*
 * A dark, modal window built in code that writes one AMX Mod X users.ini line from a chosen role
 * and an identity. The account flags follow the kind of identity: "c" for a SteamID, "d" for an
 * IP and none for a nick, then "e" when no password is given or "a" when one is.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorvaNor;

internal sealed record AdminRole(string Name, string Flags)
{
    public override string ToString() => $"{Name} ({Flags})";
}

internal sealed class AdminGeneratorWindow : Window
{
    /// <summary>
    /// Stays empty unless the window closed with a true result.
    /// </summary>
    public string GeneratedLine { get; private set; } = "";

    public AdminGeneratorWindow(IReadOnlyList<AdminRole> roles)
    {
        Title = "PelmeTo.Ro • Generator admin"; Width = 440; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; Background = new SolidColorBrush(Color.FromRgb(11, 16, 19));
        Foreground = Brushes.White; ShowInTaskbar = false;
        var root = new StackPanel { Margin = new Thickness(22) };
        root.Children.Add(new TextBlock { Text = "GENERATOR ADMIN", FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        T Field<T>(string label, T input) where T : Control
        {
            root.Children.Add(new TextBlock { Text = label, Foreground = new SolidColorBrush(Color.FromRgb(205, 212, 216)), Margin = new Thickness(0, 10, 0, 4) });
            input.Padding = new Thickness(6, 4, 6, 4);
            root.Children.Add(input);
            return input;
        }
        var role = Field("Rol:", new ComboBox { ItemsSource = roles, SelectedIndex = 0 });
        var kind = Field("Tip identitate:", new ComboBox { ItemsSource = new[] { "SteamID", "IP", "Nick" }, SelectedIndex = 0 });
        var identity = Field("SteamID / IP / Nick:", new TextBox());
        var password = Field("Parolă (opțional):", new TextBox());
        root.Children.Add(PromptDialog.Buttons("GENEREAZĂ", (_, _) =>
        {
            // Quotes would end the users.ini field early, so they are dropped.
            var id = identity.Text.Trim().Replace("\"", "");
            var secret = password.Text.Trim().Replace("\"", "");
            if (id.Length == 0 || role.SelectedItem is not AdminRole chosen)
            {
                MessageBox.Show("Completează SteamID-ul, IP-ul sau nickul.", "PelmeTo.Ro");
                return;
            }
            var accountFlags = (kind.SelectedIndex switch { 0 => "c", 1 => "d", _ => "" }) + (secret.Length == 0 ? "e" : "a");
            GeneratedLine = $"\"{id}\" \"{secret}\" \"{chosen.Flags}\" \"{accountFlags}\"";
            DialogResult = true;
        }));
        Content = root;
    }
}
