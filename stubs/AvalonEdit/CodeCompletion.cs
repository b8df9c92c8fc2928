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
    private readonly ListBox list = new() { DisplayMemberPath = nameof(ICompletionData.Text), MinWidth = 180, MaxHeight = 220 };
    private bool closing;

    /// <summary>
    /// Opens without taking focus, so typing goes on in the editor; the editor's arrow keys move
    /// through the list, Enter or Tab chooses and Escape closes. A new window replaces the last.
    /// </summary>
    public CompletionWindow(TextArea textArea)
    {
        area = textArea;
        textArea.Completion?.Close();
        textArea.Completion = this;
        Owner = GetWindow(textArea.Box);
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false; ShowActivated = false; WindowStartupLocation = WindowStartupLocation.Manual;
        Content = list;
        SourceInitialized += (_, _) =>
        {
            var caret = textArea.Box.GetRectFromCharacterIndex(textArea.Box.CaretIndex);
            var point = textArea.Box.PointToScreen(caret.BottomLeft);
            Left = point.X; Top = point.Y;
        };
        Loaded += (_, _) => { list.ItemsSource = CompletionList.CompletionData; list.SelectedIndex = 0; };
        list.MouseDoubleClick += (_, _) => Choose();
        textArea.Box.PreviewKeyDown += EditorKeyDown;
        textArea.Box.SelectionChanged += CaretMoved;
        Closing += (_, _) => closing = true;
        Deactivated += (_, _) => { if (!closing) Close(); };
        Closed += (_, _) =>
        {
            textArea.Box.PreviewKeyDown -= EditorKeyDown;
            textArea.Box.SelectionChanged -= CaretMoved;
            if (textArea.Completion == this) textArea.Completion = null;
            textArea.Box.Focus();
        };
    }

    /// <summary>Where the typed word starts; the segment to complete runs from here to the caret.</summary>
    public int StartOffset { get; set; }
    public CompletionList CompletionList { get; } = new();

    private void EditorKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: list.SelectedIndex = Math.Min(list.SelectedIndex + 1, list.Items.Count - 1); break;
            case Key.Up: list.SelectedIndex = Math.Max(list.SelectedIndex - 1, 0); break;
            case Key.Enter or Key.Tab: Choose(); break;
            case Key.Escape: Close(); break;
            default: return;
        }
        list.ScrollIntoView(list.SelectedItem);
        e.Handled = true;
    }

    private void CaretMoved(object sender, RoutedEventArgs e)
    {
        if (!closing && area.Box.CaretIndex < StartOffset) Close();
    }

    private void Choose()
    {
        if (!closing && list.SelectedItem is ICompletionData data)
            data.Complete(area, new TextSegment(StartOffset, area.Box.CaretIndex - StartOffset), EventArgs.Empty);
        if (!closing) Close();
    }
}
