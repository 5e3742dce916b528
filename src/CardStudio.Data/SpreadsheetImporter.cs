using System.Data;
using System.Globalization;
using CardStudio.Core.Deck;
using CardStudio.Core.Models;
using MiniExcelLibs;

namespace CardStudio.Data;

/// <summary>Reads a deck's data from a CSV or XLSX sheet (a header row, one card a row) and writes it back as CSV.</summary>
public static class SpreadsheetImporter
{
    public static (List<string> Columns, List<DatasetRow> Rows) LoadFile(string path)
    {
        var type = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".csv" => ExcelType.CSV,
            ".xlsx" => ExcelType.XLSX,
            var other => throw new NotSupportedException($"“{Path.GetFileName(path)}” is not a CSV or XLSX spreadsheet ({other})."),
        };
        // The file is read through a shared stream, so a sheet still open in another program can be read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var columns = new List<string>();
        var rows = new List<DatasetRow>();
        foreach (IDictionary<string, object?> cells in stream.Query(useHeaderRow: true, excelType: type))
        {
            if (columns.Count == 0) columns.AddRange(cells.Keys);
            var row = new DatasetRow { RowIndex = rows.Count };
            // MiniExcel joins the lines of a quoted CSV cell with "\r\n"; a cell's line breaks are kept as "\n".
            foreach (var (column, value) in cells)
                row.Values[column] = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).ReplaceLineEndings("\n");
            rows.Add(row);
        }
        if (columns.Count == 0)
        {
            // A sheet with a header row only: MiniExcel reads no columns from it, so its first row's cells are the names.
            stream.Position = 0;
            if (stream.Query(useHeaderRow: false, excelType: type).FirstOrDefault() is IDictionary<string, object?> header)
                columns.AddRange(header.Values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty));
        }
        return (columns, rows);
    }

    /// <summary>Writes the dataset's columns as a header and one line a row, quoted where needed.</summary>
    public static void SaveCsv(string path, Dataset dataset)
    {
        var columns = DeckRules.AllColumns(dataset);
        // A table, not one dictionary a row, so that a dataset without rows still writes its header.
        var table = new DataTable();
        foreach (var column in columns) table.Columns.Add(column);
        foreach (var row in dataset.Rows) table.Rows.Add(columns.Select(c => (object)row.GetValue(c)).ToArray());
        MiniExcel.SaveAs(path, table, excelType: ExcelType.CSV, overwriteFile: true);
    }
}
