namespace CardStudio.Core.Text;

/// <summary>
/// Reads cells pasted from a spreadsheet (tab-separated) or a plain list (one name a line) and maps
/// them onto a deck's columns.
/// </summary>
public static class PastedTable
{
    /// <param name="Columns">The deck's columns followed by the new ones.</param>
    /// <param name="Rows">One card a row: column → value, every column present.</param>
    /// <param name="NewColumns">Header cells that matched no deck column.</param>
    public sealed record Mapping(IReadOnlyList<string> Columns, IReadOnlyList<Dictionary<string, string>> Rows, IReadOnlyList<string> NewColumns);

    /// <summary>Rows of trimmed cells; blank lines are skipped.</summary>
    public static List<List<string>> Parse(string? text) =>
        (text ?? string.Empty).Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => line.TrimEnd('\r').Split('\t').Select(cell => cell.Trim()).ToList())
            .ToList();

    /// <summary>
    /// A first row with more than one cell, none empty or a number, above other rows is a header; its cells
    /// name the columns. Without one a lone cell is the card's Name and several cells fill the deck's
    /// columns in order.
    /// </summary>
    public static Mapping Map(IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyList<string> deckColumns)
    {
        var columns = deckColumns.ToList();
        var newColumns = new List<string>();
        string ColumnFor(string name)
        {
            var existing = columns.FirstOrDefault(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;
            columns.Add(name);
            newColumns.Add(name);
            return name;
        }

        var hasHeader = rows.Count > 1 && rows[0].Count > 1 && rows[0].All(c => c.Length > 0 && !double.TryParse(c, out _));
        List<string> targets = hasHeader
            ? [.. rows[0].Select(ColumnFor)]
            : [.. deckColumns];
        var body = (hasHeader ? rows.Skip(1) : rows).ToList();
        // Without a header a lone cell is the card's Name; that column is settled before any row is
        // filled, so every row gets a cell for it.
        List<string> nameTarget = !hasHeader && body.Any(cells => cells.Count == 1) ? [ColumnFor("Name")] : [];
        var mapped = new List<Dictionary<string, string>>();
        foreach (var cells in body)
        {
            var cellTargets = !hasHeader && cells.Count == 1 ? nameTarget : targets;
            var values = columns.ToDictionary(c => c, _ => string.Empty, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < cells.Count && i < cellTargets.Count; i++)
                values[cellTargets[i]] = cells[i];
            mapped.Add(values);
        }
        return new Mapping(columns, mapped, newColumns);
    }
}
