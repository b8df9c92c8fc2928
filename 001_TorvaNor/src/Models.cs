/*
 * Turns FTP listing items and local file-system entries into read-only rows with an icon, type
 * label and readable size, and tracks each upload or download as a TransferItem whose progress,
 * speed and time left reach the UI through property-change events. RemoteEntry owns the
 * extension-to-icon tables, and LocalEntry reuses them. The MessageBox class routes standard
 * message-box calls in this namespace to ModernDialog, which builds dark, modal windows in code.
 * ToastService shows a short, non-modal notice near the owner's bottom-right corner that fades in,
 * stays three seconds, fades out and closes itself.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FluentFTP;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TorvaNor;
/// <summary>
/// One row of a remote directory listing, copied from a FluentFTP item when it is built and never
/// changed afterwards.
/// </summary>
public sealed class RemoteEntry
{
    public string Name {get;}
    public long Size {get;}
    public DateTime Modified {get;}
    public bool IsDirectory {get;}

    public string Icon => FileIcon(Name, IsDirectory);
    public string IconKind => FileIconKind(Name, IsDirectory);

    /// <summary>
    /// The label is built from the extension without its dot, in upper case, so "server.cfg" gives
    /// "CFG File". A name with no extension falls back to the fixed label in the last branch.
    /// </summary>
    public string TypeLabel => IsDirectory
        ? "Folder"
        : Path.GetExtension(Name).Trim('.').ToUpperInvariant() is { Length: > 0 } extension ? extension + " File" : "Fișier";

    /// <summary>
    /// Uses binary steps of 1024 with one decimal. For example, a Size of 1536 falls in the second
    /// branch and prints "1.5 KB". Folders show a dash instead of a size.
    /// </summary>
    public string DisplaySize => IsDirectory
        ? "—"
        : Size switch
        {
            < 1024 => $"{Size} B",
            < 1024 * 1024 => $"{Size / 1024d:0.0} KB",
            < 1024 * 1024 * 1024 => $"{Size / 1024d / 1024d:0.0} MB",
            _ => $"{Size / 1024d / 1024d / 1024d:0.0} GB"
        };

    public RemoteEntry(FtpListItem item)
    {
        Name = item.Name;
        Size = item.Size;
        Modified = item.Modified;
        // Only the Directory type counts as a folder; every other listing type, such as a link, is
        // shown as a file.
        IsDirectory = item.Type == FtpObjectType.Directory;
    }

    /// <summary>
    /// The extension is lowercased first, so ".CFG" and ".cfg" get the same icon. Unknown
    /// extensions and names with no extension get the last symbol.
    /// </summary>
    internal static string FileIcon(string name, bool directory) => directory ? "📁" :
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".sma" => "⚙",
            ".amxx" => "🧩",
            ".cfg" or ".ini" => "⚙",
            ".txt" or ".log" => "📄",
            ".zip" or ".rar" or ".7z" => "📦",
            ".wav" or ".mp3" => "♫",
            ".mdl" => "◆",
            ".bsp" => "▦",
            ".dll" or ".so" => "⬡",
            _ => "▫"
        };

    /// <summary>
    /// A shorter set of kinds than FileIcon: only plugin sources, compiled plugins and config files
    /// have their own kind, and everything else is "File".
    /// </summary>
    internal static string FileIconKind(string name, bool directory) => directory ? "Folder" :
        Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".sma" => "Pawn",
            ".amxx" => "Plugin",
            ".cfg" or ".ini" => "Config",
            _ => "File"
        };
}

/// <summary>
/// One row of a local folder listing. It reuses RemoteEntry's icon tables, so both panes show the
/// same icons for the same extensions.
/// </summary>
public sealed class LocalEntry
{
    public string Name { get; }
    public string FullPath { get; }
    public long Size { get; }
    public DateTime Modified { get; }
    public bool IsDirectory { get; }
    public string Icon => RemoteEntry.FileIcon(Name, IsDirectory);
    public string IconKind => RemoteEntry.FileIconKind(Name, IsDirectory);
    public string TypeLabel => IsDirectory ? "Folder" : Path.GetExtension(Name).Trim('.').ToUpperInvariant() is { Length: > 0 } ext ? ext + " File" : "File";
    /// <summary>
    /// Has no GB tier, so a 2 GB file (2147483648 bytes) shows as "2048.0 MB". Folders show an
    /// empty string.
    /// </summary>
    public string DisplaySize => IsDirectory ? "" : Size < 1024 ? $"{Size} B" : Size < 1048576 ? $"{Size / 1024d:0.0} KB" : $"{Size / 1024d / 1024d:0.0} MB";

    public LocalEntry(FileSystemInfo item)
    {
        // Directories get Size 0, because only a FileInfo has a length.
        Name = item.Name; FullPath = item.FullName; Modified = item.LastWriteTime; IsDirectory = item is DirectoryInfo; Size = item is FileInfo f ? f.Length : 0;
    }
}

/// <summary>
/// Progress state for one queued transfer, meant for binding. Speed and time left have no setters,
/// so Update raises their computed text properties itself.
/// </summary>
public sealed class TransferItem : INotifyPropertyChanged
{
    /// <summary>
    /// The stopwatch starts when the item is constructed, so elapsed time also counts the time
    /// spent queued before any bytes move.
    /// </summary>
    private readonly Stopwatch watch = Stopwatch.StartNew();
    private string status = "Queued"; private double percent; private double speed; private TimeSpan eta;
    public string File {get;}
    public string Direction {get;}
    public long Size {get;}
    public string? LocalPath {get;}
    public string? RemotePath {get;}
    /// <summary>
    /// Anything below 1 MB is shown in KB, so a 512-byte file shows as "0.5 KB".
    /// </summary>
    public string SizeText => Size >= 1048576 ? $"{Size/1024d/1024d:0.0} MB" : $"{Size/1024d:0.0} KB";
    public double Percent {get=>percent;set{percent=value;Changed(nameof(Percent));}}
    public string Status {get=>status;set{status=value;Changed(nameof(Status));}}
    /// <summary>
    /// Speed is taken as bytes per second. For example, 2097152 gives "2.00 MB/s", and zero or a
    /// negative value gives "--".
    /// </summary>
    public string SpeedText => speed>0 ? speed<1048576 ? $"{speed/1024d:0.0} KB/s" : $"{speed/1024d/1024d:0.00} MB/s" : "--";
    /// <summary>
    /// Computed from the running stopwatch at read time, so bound text only refreshes when a change
    /// event for ElapsedText is raised.
    /// </summary>
    public string ElapsedText => watch.Elapsed.ToString(@"hh\:mm\:ss");
    public string RemainingText => eta>TimeSpan.Zero ? eta.ToString(@"hh\:mm\:ss") : "--";
    public TransferItem(string file,string direction,long size,string? localPath=null,string? remotePath=null){File=file;Direction=direction;Size=size;LocalPath=localPath;RemotePath=remotePath;}
    /// <summary>
    /// Clamps the reported percentage to the range 0 to 100 before storing it. Elapsed time is
    /// re-raised on each report so the clock advances in step with the progress events.
    /// </summary>
    public void Update(FtpProgress progress){Percent=Math.Clamp(progress.Progress,0,100);speed=progress.TransferSpeed;eta=progress.ETA;Changed(nameof(SpeedText));Changed(nameof(ElapsedText));Changed(nameof(RemainingText));}
    /// <summary>
    /// Each terminal call stops the stopwatch so the elapsed time freezes, then raises the event
    /// once more so the final value is shown.
    /// </summary>
    public void Complete(){Percent=100;Status="Completed";watch.Stop();Changed(nameof(ElapsedText));}
    public void Fail(){Status="Failed";watch.Stop();Changed(nameof(ElapsedText));}
    public void Cancel(){Status="Cancelled";watch.Stop();Changed(nameof(ElapsedText));}
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(string name)=>PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
}

/// <summary>
/// Replaces System.Windows.MessageBox for code in this namespace. It keeps the same call shapes but
/// shows ModernDialog windows instead.
/// </summary>
internal static class MessageBox
{
    /// <summary>
    /// Prefers the window that currently has focus and falls back to the main window. It is null
    /// when there is no running application.
    /// </summary>
    private static Window? Owner => Application.Current?.Windows.OfType<Window>().FirstOrDefault(x=>x.IsActive) ?? Application.Current?.MainWindow;
    public static MessageBoxResult Show(string message)=>Show(message,"PelmeTo.Ro");
    public static MessageBoxResult Show(string message,string title)=>Show(message,title,MessageBoxButton.OK);
    public static MessageBoxResult Show(string message,string title,MessageBoxButton buttons)=>Show(message,title,buttons,MessageBoxImage.None);

    public static MessageBoxResult Show(string message,string title,MessageBoxButton buttons,MessageBoxImage image)
    {
        // Both Yes/No styles collapse to a two-way confirm. Closing a YesNoCancel dialog or
        // pressing cancel returns No, never Cancel.
        if(buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel)
            return ModernDialog.Confirm(Owner,message,title)?MessageBoxResult.Yes:MessageBoxResult.No;
        // Only the Error image changes the look; every other image, and every OK or OK/Cancel
        // style, shows an info dialog and returns OK.
        if(image==MessageBoxImage.Error)ModernDialog.Error(Owner,message,title);
        else ModernDialog.Info(Owner,message,title);
        return MessageBoxResult.OK;
    }
}

internal static class ModernDialog
{
    public static void Info(Window? owner,string message,string title="PelmeTo.Ro") => Show(owner,message,title,false,false);
    public static void Error(Window? owner,string message,string title="PelmeTo.Ro • Eroare") => Show(owner,message,title,false,true);
    public static bool Confirm(Window? owner,string message,string title="Confirmare") => Show(owner,message,title,true,false);

    /// <summary>
    /// Blocks until the user picks an option and returns Save, Discard or Cancel.
    /// </summary>
    public static SavePromptResult AskSave(Window? owner,string fileName)
    {
        Button Make(string text,string color)=>new Button{Content=text,MinWidth=105,Padding=new Thickness(14,9,14,9),Margin=new Thickness(8,0,0,0),Foreground=Brushes.White,Background=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),BorderBrush=new SolidColorBrush(Color.FromRgb(55,65,71))};

        // Starts as Cancel, so closing the window with its title-bar button counts as cancelling.
        var result=SavePromptResult.Cancel;
        var dialog=new Window
        {
            Owner=owner, Title="PelmeTo.Ro • Editor", Width=500, Height=230, ResizeMode=ResizeMode.NoResize,
            WindowStartupLocation=WindowStartupLocation.CenterOwner, Background=new SolidColorBrush(Color.FromRgb(11,16,19)),
            Foreground=Brushes.White, ShowInTaskbar=false
        };
        var root=new Grid{Margin=new Thickness(24)};
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.Children.Add(new TextBlock{Text="MODIFICĂRI NESALVATE",Foreground=new SolidColorBrush(Color.FromRgb(255,76,89)),FontWeight=FontWeights.Bold,FontSize=16});
        var text=new TextBlock{Text=$"Fișierul „{fileName}” a fost modificat.\nDorești să salvezi lucrarea înainte să închizi editorul?",TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(210,217,220)),Margin=new Thickness(0,20,0,20)};
        Grid.SetRow(text,1); root.Children.Add(text);
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        var cancel=Make("ANULEAZĂ","#1D252A"); var discard=Make("NU SALVA","#5B252A"); var save=Make("SALVEAZĂ","#E31E2D");
        cancel.Click+=(_,_)=>dialog.Close();
        discard.Click+=(_,_)=>{result=SavePromptResult.Discard;dialog.Close();};
        save.Click+=(_,_)=>{result=SavePromptResult.Save;dialog.Close();};
        buttons.Children.Add(cancel);buttons.Children.Add(discard);buttons.Children.Add(save);
        Grid.SetRow(buttons,2); root.Children.Add(buttons);
        // ShowDialog returns only after one of the click handlers or the title bar closes the
        // window, so result is already set when it is returned.
        dialog.Content=root; dialog.ShowDialog(); return result;
    }

    /// <summary>
    /// Shared builder for Info, Error and Confirm. It returns true only when the confirm button was
    /// pressed.
    /// </summary>
    private static bool Show(Window? owner,string message,string title,bool confirm,bool error)
    {
        // False by default, so closing through the cancel button or the title bar reads as not
        // confirmed.
        var result=false;
        Button MakeButton(string text,Brush background)=>new Button{Content=text,MinWidth=96,Padding=new Thickness(15,9,15,9),Margin=new Thickness(8,0,0,0),Background=background,Foreground=Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(55,65,71))};

        // Error dialogs use a different red for the side bar and the confirm button.
        var accent=new SolidColorBrush((Color)ColorConverter.ConvertFromString(error ? "#FF4D5A" : "#E31E2D"));
        var dialog=new Window
        {
            Owner=owner,
            Title=title,
            Width=470,
            SizeToContent=SizeToContent.Height,
            MinHeight=190,
            ResizeMode=ResizeMode.NoResize,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,
            Background=new SolidColorBrush(Color.FromRgb(11,16,19)),
            Foreground=Brushes.White,
            ShowInTaskbar=false
        };
        var root=new Grid{Margin=new Thickness(22)};
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});

        var header=new StackPanel{Orientation=Orientation.Horizontal};
        header.Children.Add(new Border{Width=8,Height=28,CornerRadius=new CornerRadius(4),Background=accent,Margin=new Thickness(0,0,12,0)});
        header.Children.Add(new TextBlock{Text=title.ToUpperInvariant(),FontSize=15,FontWeight=FontWeights.Bold,VerticalAlignment=VerticalAlignment.Center});
        root.Children.Add(header);

        var text=new TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(205,212,216)),Margin=new Thickness(0,22,0,24),MaxWidth=420};
        Grid.SetRow(text,1);root.Children.Add(text);

        var buttons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right};
        var cancel=MakeButton(confirm?"ANULEAZĂ":"ÎNCHIDE",new SolidColorBrush(Color.FromRgb(29,37,42)));
        cancel.Click+=(_,_)=>dialog.Close();buttons.Children.Add(cancel);
        // The cancel or close button is always present; confirm mode adds a second button that
        // sets the result.
        if(confirm)
        {
            var ok=MakeButton("CONFIRMĂ",accent);
            ok.Click+=(_,_)=>{result=true;dialog.Close();};buttons.Children.Add(ok);
        }
        Grid.SetRow(buttons,2);root.Children.Add(buttons);
        dialog.Content=root;
        dialog.ShowDialog();
        return result;
    }
}

internal static class ToastService
{
    /// <summary>
    /// Creates a new window on each call, so it must run on the UI thread. Toasts shown close
    /// together stack at the same spot.
    /// </summary>
    public static void Show(Window owner,string message,bool error=false)
    {
        // Starts fully transparent and not activated, so it neither flashes before it is placed
        // nor takes focus from the owner.
        var toast=new Window
        {
            Owner=owner,Width=360,Height=78,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,
            Background=Brushes.Transparent,ShowInTaskbar=false,ShowActivated=false,Topmost=true,Opacity=0
        };
        var card=new Border
        {
            CornerRadius=new CornerRadius(8),
            Background=new SolidColorBrush(Color.FromRgb(18,25,29)),
            BorderBrush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(error?"#FF4D5A":"#32D3A8")),
            BorderThickness=new Thickness(1),Padding=new Thickness(15),
            Child=new TextBlock{Text=message,Foreground=Brushes.White,TextWrapping=TextWrapping.Wrap,VerticalAlignment=VerticalAlignment.Center}
        };
        toast.Content=card;
        toast.Loaded+=(_,_)=>
        {
            // Placement waits for Loaded so the owner's real size is known. For example, with an
            // owner at Left 100 and width 1200, Left becomes 100 + 1200 − 360 − 24 = 916.
            toast.Left=owner.Left+owner.ActualWidth-toast.Width-24; toast.Top=owner.Top+owner.ActualHeight-toast.Height-48;
            toast.BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(180)));
        };
        toast.Show();
        // A DispatcherTimer ticks on the UI thread, so it can animate and close the window
        // directly. It stops itself on the first tick so the fade-out runs only once.
        var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(3)};
        // The window closes only when the 250 ms fade finishes, so it stays visible until it is
        // fully transparent.
        timer.Tick+=(_,_)=>{timer.Stop();var animation=new DoubleAnimation(1,0,TimeSpan.FromMilliseconds(250));animation.Completed+=(_,_)=>toast.Close();toast.BeginAnimation(UIElement.OpacityProperty,animation);};
        timer.Start();
    }
}
