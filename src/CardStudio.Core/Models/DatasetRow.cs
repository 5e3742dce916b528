namespace CardStudio.Core.Models;

/// <summary>
/// Lookups ignore case only while Values keeps the comparer set in its initializer. Assigning a new
/// dictionary replaces that comparer.
/// </summary>
public sealed class DatasetRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Column name to cell value. Columns are user-defined (no strongly-typed entity).</summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stored separately from the row's position in Dataset.Rows. Nothing here keeps the two in
    /// step.
    /// </summary>
    public int RowIndex { get; set; }

    /// <summary>Returns the cell value for <paramref name="column"/>, or <paramref name="fallback"/> when the column is absent.</summary>
    public string GetValue(string column, string fallback = "")
        => Values.TryGetValue(column, out var value) ? value : fallback;
}
