namespace CardStudio.Core.Models;

/// <summary>Column-aware data source.</summary>
public sealed class Dataset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Main Deck";
    /// <summary>
    /// Holds a Blueprint.Id by value. Nothing here checks that the id exists in the project.
    /// </summary>
    public string BlueprintId { get; set; } = string.Empty;

    /// <summary>Ordered column names. Every <see cref="DatasetRow.Values"/> dictionary is expected to match these.</summary>
    public List<string> Columns { get; set; } = new();

    public List<DatasetRow> Rows { get; set; } = new();

    /// <summary>Optional linked file path.</summary>
    public string? LinkedFilePath { get; set; }
}
