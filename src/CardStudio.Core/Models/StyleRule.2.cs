/*
 * A style rule pairs a condition group with the overrides applied when it matches; a new rule
 * starts enabled with an empty And group, which never matches.
 */
namespace CardStudio.Core.Models;

public sealed class ConditionGroup
{
    public LogicalCombinator Combinator { get; set; } = LogicalCombinator.And;
    public List<ConditionClause> Clauses { get; set; } = [];
}

public sealed class StyleRule
{
    public ConditionGroup When { get; set; } = new();
    public RuleApply Apply { get; set; } = new();
    public bool Enabled { get; set; } = true;
}
