namespace CardStudio.Core.Models;

public sealed class ConditionClause
{
    /// <summary>Dataset column name, or matches <c>{Column}</c> style binding tokens.</summary>
    public string Column { get; set; } = "";
    public ConditionOperator Operator { get; set; } = ConditionOperator.Equals;
    /// <summary>
    /// Trimmed before comparison. For InList it holds a comma-separated list.
    /// </summary>
    public string Value { get; set; } = "";
}
