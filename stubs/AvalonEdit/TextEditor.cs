/*
 * Stand-in for the ICSharpCode.AvalonEdit library, which the package registry here does not serve.
 * It holds only the members that the client's editor calls. TextEditor shows and edits its
 * document in a plain WPF text box and keeps the two in step; the highlighting definition is kept
 * but not drawn.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

public class TextEditor : ContentControl
{
    private readonly TextBox box = new()
    {
        AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.NoWrap,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };
    /// <summary>Set while one side copies a change to the other, so the copy is not sent back.</summary>
    private bool syncing;

    public TextEditor()
    {
        TextArea = new TextArea(box, Document);
        Content = box;
        Focusable = true; IsTabStop = false;
        GotKeyboardFocus += (_, e) => { if (e.NewFocus == this) box.Focus(); };
        box.TextChanged += (_, e) =>
        {
            if (syncing) return;
            syncing = true;
            foreach (var change in e.Changes) Document.Replace(change.Offset, change.RemovedLength, box.Text.Substring(change.Offset, change.AddedLength));
            syncing = false;
        };
        Document.Changed += (_, change) =>
        {
            if (!syncing)
            {
                // A caret before the change stays, one after it moves with the text, and one
                // inside the replaced part goes to its start.
                syncing = true;
                var caret = box.CaretIndex;
                box.Text = Document.Text;
                box.CaretIndex = change is null ? Math.Min(caret, box.Text.Length)
                    : caret < change.Offset ? caret
                    : caret >= change.Offset + change.RemovalLength ? caret - change.RemovalLength + change.InsertionLength
                    : change.Offset;
                syncing = false;
            }
            TextChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public TextDocument Document { get; } = new();
    public TextArea TextArea { get; }
    public IHighlightingDefinition? SyntaxHighlighting { get; set; }
    public bool ShowLineNumbers { get; set; }

    public string Text
    {
        get => Document.Text;
        set => Document.Text = value;
    }

    public int CaretOffset
    {
        get => box.CaretIndex;
        set => box.CaretIndex = value;
    }

    public int SelectionStart => box.SelectionStart;
    public int SelectionLength => box.SelectionLength;

    public event EventHandler? TextChanged;

    public void Select(int start, int length) => box.Select(start, length);
    public void ScrollToLine(int line) => box.ScrollToLine(line - 1);
}
