namespace CardStudio.Core.Models;

/// <summary>
/// And requires every clause, Or at least one. An empty clause list evaluates to false either way.
/// </summary>
public enum LogicalCombinator { And, Or }

public enum ConditionOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    LessThan,
    Contains,
    InList,
    IsEmpty
}

/// <summary>Styling and binding overrides applied when a rule group evaluates to true.</summary>
public sealed class RuleApply
{
    /// <summary>
    /// Every property is optional. Null keeps whatever bindings or earlier rules already set.
    /// </summary>
    public bool? Visible { get; set; }
    public double? Opacity { get; set; }
    public string? FillHex { get; set; }
    public string? StrokeHex { get; set; }
    public string? TintHex { get; set; }
    public string? TextColorHex { get; set; }
    public double? FontSize { get; set; }
    /// <summary>Swap the visual source/path or trait glyph by data (e.g. rarity icon path).</summary>
    public string? SourceOverride { get; set; }
}
