namespace CardStudio.Core.Models;

/// <summary>How a condition group combines its clauses.</summary>
public enum LogicalCombinator
{
    /// <summary>
    /// EvaluateGroup treats every value except Or as And.
    /// </summary>
    And,
    Or,
}
