/*
 * Holds one test: a column name, an operator and a comparison value.
 */
namespace CardStudio.Core.Models;

public sealed class ConditionClause
{
    public string Column { get; set; } = string.Empty;
    public ConditionOperator Operator { get; set; }
    public string Value { get; set; } = string.Empty;
}
