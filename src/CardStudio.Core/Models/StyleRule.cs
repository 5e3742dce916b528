namespace CardStudio.Core.Models;

/// <summary>A conditional override applied on top of the base layer tree after the condition group evaluates true.</summary>
public sealed class StyleRule
{
    /// <summary>
    /// A new rule gets a fresh Id. Apply and When start empty, so an unedited rule overrides
    /// nothing.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Rule";
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Reusing LayerOverrides gives sparse-override resolution (SKIP unchanged properties
    /// cleanly) for free rather than hand-rolling yet another flat override shape here.
    /// </summary>
    public LayerOverrides Apply { get; set; } = new();

    public ConditionGroup When { get; set; } = new();
}
