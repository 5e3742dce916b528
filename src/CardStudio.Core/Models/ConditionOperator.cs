namespace CardStudio.Core.Models;

/// <summary>How a condition clause compares a column value against a constant.</summary>
public enum ConditionOperator
{
    Equals,
    NotEquals,
    /// <summary>
    /// GreaterThan and LessThan match only when both sides parse as numbers.
    /// </summary>
    GreaterThan,
    LessThan,
    Contains,
    /// <summary>Comma-separated constant list; matches if the value equals any item (case-insensitive).</summary>
    InList,
    /// <summary>True when the column value is null or whitespace only.</summary>
    IsEmpty,
}
