using System.Globalization;
using CardStudio.Core.Models;

namespace CardStudio.Core.Deck;

/// <summary>
/// Pure deck logic: copies accounting, copies-column recognition, and data-column collection.
/// Column names are matched case-insensitively—never index-based—so dataset files coming from
/// different sources interoperate.
/// </summary>
public static class DeckRules
{
    public const string DefaultCopiesColumn = "Copies";
    public const int MaxCopies = 99;

    /// <summary>
    /// FindCopiesColumn takes the first dataset column found among these names, so dataset column
    /// order decides, not this list's order.
    /// </summary>
    private static readonly string[] CopiesColumnNames = ["Copies", "Copy", "Qty", "Quantity", "Count"];

    /// <summary>
    /// The dataset's existing copies column (if any).
    /// </summary>
    public static string? FindCopiesColumn(Dataset dataset) => FindCopiesColumn(AllColumns(dataset));

    public static string? FindCopiesColumn(IEnumerable<string> columns) =>
        columns.FirstOrDefault(c => CopiesColumnNames.Contains(c.Trim(), StringComparer.OrdinalIgnoreCase));

    public static bool IsCopiesColumn(string column) => CopiesColumnNames.Contains(column.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies for one card: 1 without a column and on blank or unparseable values.
    /// Accepts plain numbers and an optional "x" prefix ("x3"), clamped to [0, <see cref="MaxCopies"/>].
    /// </summary>
    public static int CopiesOf(DatasetRow row, string? copiesColumn)
    {
        if (copiesColumn is null)
            return 1;
        // "x3", " X 3" and "xx3" all give "3".
        var text = row.GetValue(copiesColumn, "").Trim().TrimStart('x', 'X').Trim();
        if (text.Length == 0)
            return 1;
        // Negative values clamp to 0, which drops the card; "150" clamps to 99.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
            return Math.Clamp(whole, 0, MaxCopies);
        // Math.Round rounds halves to even, so "2.5" gives 2 and "3.5" gives 4. Text that is not a
        // number counts as 1 copy.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var fractional)
            ? Math.Clamp((int)Math.Round(fractional), 0, MaxCopies)
            : 1;
    }

    /// <summary>Rows expanded by their copies (zero-copy cards omitted). Defaults to every row.</summary>
    public static List<DatasetRow> ExpandCopies(Dataset dataset, IEnumerable<DatasetRow>? rows = null)
    {
        var column = FindCopiesColumn(dataset);
        var list = new List<DatasetRow>();
        // Each row's copies are kept next to each other, in the row order.
        foreach (var row in rows ?? dataset.Rows)
            for (var i = CopiesOf(row, column); i > 0; i--)
                list.Add(row);
        return list;
    }

    public static int TotalCards(Dataset dataset)
    {
        var column = FindCopiesColumn(dataset);
        return dataset.Rows.Sum(r => CopiesOf(r, column));
    }

    /// <summary>
    /// Declared columns win. Without them, row keys are merged in first-seen order with duplicates
    /// removed case-insensitively.
    /// </summary>
    public static List<string> AllColumns(Dataset dataset) =>
        dataset.Columns.Count > 0
            ? dataset.Columns
            : dataset.Rows.SelectMany(r => r.Values.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
