/*
 * Stand-in for the ICSharpCode.AvalonEdit library, which the package registry here does not serve.
 * It holds only the members that the client's editor calls: the text area with its caret and the
 * event for typed text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Editing;

public sealed class TextArea
{
    internal TextArea(TextBox box, TextDocument document)
    {
        Box = box;
        Document = document;
        Caret = new Caret(box, document);
        // The text box handles typed text first, so the text is in the document when this fires.
        box.AddHandler(UIElement.TextInputEvent, new TextCompositionEventHandler((_, e) => TextEntered?.Invoke(this, e)), true);
    }

    internal TextBox Box { get; }
    /// <summary>The completion window now open over this area, if any.</summary>
    internal CodeCompletion.CompletionWindow? Completion { get; set; }
    public TextDocument Document { get; }
    public Caret Caret { get; }

    public event TextCompositionEventHandler? TextEntered;
}

public sealed class Caret
{
    private readonly TextBox box;
    private readonly TextDocument document;

    internal Caret(TextBox box, TextDocument document)
    {
        this.box = box;
        this.document = document;
        box.SelectionChanged += (_, _) => PositionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Both count from 1.</summary>
    public int Line => document.GetLineByOffset(box.CaretIndex).LineNumber;
    public int Column => box.CaretIndex - document.GetLineByOffset(box.CaretIndex).Offset + 1;

    public event EventHandler? PositionChanged;
}
