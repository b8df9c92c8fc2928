/*
 * Stand-in for the ICSharpCode.AvalonEdit library, which the package registry here does not serve.
 * It holds only the members that the client's editor calls: a highlighting definition keeps its
 * rules, each a regular expression with its colour.
 */
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
    HighlightingRuleSet MainRuleSet { get; }
}

public sealed class HighlightingRuleSet
{
    public IList<HighlightingRule> Rules { get; } = new List<HighlightingRule>();
}

public sealed class HighlightingRule
{
    public Regex? Regex { get; set; }
    public HighlightingColor? Color { get; set; }
}

public sealed class HighlightingColor
{
    public SimpleHighlightingBrush? Foreground { get; set; }
}

public sealed class SimpleHighlightingBrush(Color color)
{
    public Color Color { get; } = color;
}
