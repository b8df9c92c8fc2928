/*
 * Small editor helpers: a command that always runs its action, a highlighting definition whose
 * rule set starts empty and has no named colors, and completion entries.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Windows.Input;

namespace TorvaNor;

internal sealed class Cmd(Action action) : ICommand
{
    /// <summary>
    /// Listeners are ignored because the command never changes its executable state.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add {} remove {} }
    public bool CanExecute(object? p) => true;
    public void Execute(object? p) => action();
}

internal sealed class CustomHighlighting(string name) : IHighlightingDefinition
{
    public string Name => name;
    public HighlightingRuleSet MainRuleSet { get; } = new();
    public IEnumerable<HighlightingColor> NamedHighlightingColors => [];
    public IDictionary<string, string>? Properties => null;
    public HighlightingColor? GetNamedColor(string n) => null;
    public HighlightingRuleSet? GetNamedRuleSet(string n) => null;
}

internal sealed class PawnCompletion(string text, string? snippet) : ICompletionData
{
    public System.Windows.Media.ImageSource? Image => null;
    public string Text => text;
    public object Content => text;
    public object Description => snippet is null ? "AMX Mod X / Pawn symbol" : "PelmeTo.Ro snippet";
    public double Priority => 0;
    /// <summary>
    /// Replaces the typed segment with the snippet when one exists, otherwise with the entry text;
    /// the description above also switches on whether a snippet is present.
    /// </summary>
    public void Complete(ICSharpCode.AvalonEdit.Editing.TextArea area, ICSharpCode.AvalonEdit.Document.ISegment segment, EventArgs e) => area.Document.Replace(segment, snippet ?? text);
}
