/*
 * Stand-in for the ICSharpCode.AvalonEdit library, which the package registry here does not serve.
 * It holds only the members that the client's editor calls: a small list window at the caret that
 * hands the chosen entry the typed segment to complete.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public interface ICompletionData
{
    string Text { get; }
    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}

public sealed class CompletionList
{
    public IList<ICompletionData> CompletionData { get; } = new List<ICompletionData>();
}

public class CompletionWindow : Window
{
    private readonly TextArea area;
    private bool closing;

    public CompletionWindow(TextArea textArea)
    {
        area = textArea;
        Owner = GetWindow(textArea.Box);
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.Manual;
        var list = new ListBox { DisplayMemberPath = nameof(ICompletionData.Text), MinWidth = 180, MaxHeight = 220 };
        Content = list;
        SourceInitialized += (_, _) =>
        {
            var caret = textArea.Box.GetRectFromCharacterIndex(textArea.Box.CaretIndex);
            var point = textArea.Box.PointToScreen(caret.BottomLeft);
            Left = point.X; Top = point.Y;
        };
        Loaded += (_, _) => { list.ItemsSource = CompletionList.CompletionData; list.SelectedIndex = 0; list.Focus(); };
        list.MouseDoubleClick += (_, _) => Choose(list.SelectedItem);
        list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Tab) { e.Handled = true; Choose(list.SelectedItem); }
            else if (e.Key == Key.Escape) { e.Handled = true; Close(); }
        };
        Closing += (_, _) => closing = true;
        Deactivated += (_, _) => { if (!closing) Close(); };
        Closed += (_, _) => textArea.Box.Focus();
    }

    /// <summary>Where the typed word starts; the segment to complete runs from here to the caret.</summary>
    public int StartOffset { get; set; }
    public CompletionList CompletionList { get; } = new();

    private void Choose(object? item)
    {
        if (item is ICompletionData data)
            data.Complete(area, new TextSegment(StartOffset, area.Box.CaretIndex - StartOffset), EventArgs.Empty);
        Close();
    }
}
