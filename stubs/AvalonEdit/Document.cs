/*
 * Stand-in for the ICSharpCode.AvalonEdit library, which the package registry here does not serve.
 * It holds only the members that the client's editor calls. This file is the text model: a
 * document that keeps its text, edits it by offset and finds its lines.
 */
namespace ICSharpCode.AvalonEdit.Document;

public interface ISegment
{
    int Offset { get; }
    int Length { get; }
}

/// <summary>One line of a document, without its line break.</summary>
public sealed class DocumentLine(int lineNumber, int offset, int length) : ISegment
{
    public int LineNumber => lineNumber;
    public int Offset => offset;
    public int Length => length;
}

internal sealed record TextSegment(int Offset, int Length) : ISegment;

/// <summary>Tells where a change happened, for the editor's caret.</summary>
public sealed record DocumentChange(int Offset, int RemovalLength, int InsertionLength);

public sealed class TextDocument
{
    private string text = "";
    private int updateDepth;

    /// <summary>Raised after each edit made outside a BeginUpdate/EndUpdate pair, and once at the end of each pair.</summary>
    public event EventHandler<DocumentChange?>? Changed;

    public string Text
    {
        get => text;
        set => Replace(0, text.Length, value ?? "");
    }

    public int LineCount => Lines().Count;

    public void Insert(int offset, string value) => Replace(offset, 0, value);
    public void Remove(int offset, int length) => Replace(offset, length, "");
    public void Replace(ISegment segment, string value) => Replace(segment.Offset, segment.Length, value);

    public void Replace(int offset, int length, string value)
    {
        text = text.Remove(offset, length).Insert(offset, value);
        if (updateDepth == 0) Changed?.Invoke(this, new DocumentChange(offset, length, value.Length));
    }

    public string GetText(int offset, int length) => text.Substring(offset, length);
    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public DocumentLine GetLineByNumber(int number) => Lines()[number - 1];

    public DocumentLine GetLineByOffset(int offset) => Lines().Last(line => line.Offset <= offset);

    /// <summary>Groups edits: the document reports one change when the outermost pair ends.</summary>
    public void BeginUpdate() => updateDepth++;

    public void EndUpdate()
    {
        if (--updateDepth == 0) Changed?.Invoke(this, null);
    }

    /// <summary>Splits the text at "\n", "\r\n" and "\r"; the breaks belong to no line.</summary>
    private List<DocumentLine> Lines()
    {
        var lines = new List<DocumentLine>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] is not ('\n' or '\r')) continue;
            lines.Add(new DocumentLine(lines.Count + 1, start, i - start));
            if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            start = i + 1;
        }
        lines.Add(new DocumentLine(lines.Count + 1, start, text.Length - start));
        return lines;
    }
}
