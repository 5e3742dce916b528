/*
 * Holds a list of clauses joined by one logical combinator.
 */
namespace CardStudio.Core.Models;

public sealed class ConditionGroup
{
    public List<ConditionClause> Clauses { get; set; } = new();
    public LogicalCombinator Combinator { get; set; }
}
