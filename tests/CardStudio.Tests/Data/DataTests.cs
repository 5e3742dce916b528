/*
 * Tests for SpreadsheetImporter's CSV and XLSX reading and CSV writing, ProjectRepository's
 * save/load round trip, and LiveFileWatcher's reload event. Every test works inside a TempFolder,
 * which each test creates and deletes on dispose. Loaded rows are compared through GetValue, and
 * several checks use a different letter case from the header. The importer therefore matches
 * column names regardless of case.
 */
using CardStudio.Core.Models;
using CardStudio.Data;
using MiniExcelLibs;

namespace CardStudio.Tests.Data;

public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance creates a new folder under the system temp path. It is named with a GUID in
    /// "N" form (32 hex digits), so tests running in parallel never share files.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cardstudio-" + Guid.NewGuid().ToString("N"))).FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Only IOException is swallowed (for example, a file still held open). Any other failure to
    /// delete still propagates.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

public class SpreadsheetImporterTests
{
    [Fact]
    public void CsvQuotedCellsKeepCommasQuotesAndLineBreaks()
    {
        using var temp = new TempFolder();
        var path = temp.File("deck.csv");
        // Rows end in CRLF, but one quoted cell holds a bare LF. Another quoted cell holds a
        // comma, and a third holds doubled quotes that must come back as single quotes.
        File.WriteAllText(path, "Name,Effect\r\n\"Bolt, Greater\",\"Say \"\"hi\"\"\nthen draw\"\r\nPlain,x\r\n");

        var (columns, rows) = SpreadsheetImporter.LoadFile(path);

        Assert.Equal(["Name", "Effect"], columns);
        Assert.Equal(2, rows.Count);
        Assert.Equal("Bolt, Greater", rows[0].GetValue("name"));
        Assert.Equal("Say \"hi\"\nthen draw", rows[0].GetValue("Effect"));
        // RowIndex counts data rows from 0 with the header excluded, so the second data row is 1.
        Assert.Equal(1, rows[1].RowIndex);

        // A file with only a header still yields its columns and an empty row list.
        File.WriteAllText(path, "id,Name,Cost\n");
        (columns, rows) = SpreadsheetImporter.LoadFile(path);
        Assert.Equal(["id", "Name", "Cost"], columns);
        Assert.Empty(rows);
    }

    [Fact]
    public void XlsxFirstSheetLoadsHeaderAndRows()
    {
        using var temp = new TempFolder();
        var path = temp.File("deck.xlsx");
        // MiniExcel writes the dictionary keys as the header row of the first sheet.
        MiniExcel.SaveAs(path, new[] { new Dictionary<string, object> { ["Name"] = "Goblin", ["Cost"] = 3 }, new Dictionary<string, object> { ["Name"] = "Orc", ["Cost"] = 5 } });

        var (columns, rows) = SpreadsheetImporter.LoadFile(path);

        Assert.Equal(["Name", "Cost"], columns);
        Assert.Equal(["Goblin", "Orc"], rows.Select(r => r.GetValue("Name")));
        // The numeric cell 5 comes back as the string "5", looked up here by the lowercase "cost".
        Assert.Equal("5", rows[1].GetValue("cost"));
    }

    [Fact]
    public void SaveCsvThenLoadGivesTheDatasetBackAndOtherFilesAreRefused()
    {
        using var temp = new TempFolder();
        var dataset = new Dataset { Columns = ["Name", "Effect", "Copies"] };
        // These values need quoting on save: a comma, embedded quotes and a line break.
        dataset.Rows.Add(new DatasetRow { Values = { ["Name"] = "A, \"B\"", ["Effect"] = "line1\nline2", ["Copies"] = "2" } });
        // This row has no Effect or Copies value, so their cells are written as empty fields.
        dataset.Rows.Add(new DatasetRow { Values = { ["Name"] = "C" } });
        var path = temp.File("out.csv");

        SpreadsheetImporter.SaveCsv(path, dataset);
        var (columns, rows) = SpreadsheetImporter.LoadFile(path);

        Assert.Equal(dataset.Columns, columns);
        Assert.Equal(["A, \"B\"", "C"], rows.Select(r => r.GetValue("Name")));
        Assert.Equal("line1\nline2", rows[0].GetValue("Effect"));
        // An empty field reads back as an empty string, not as the "missing" fallback. The column
        // exists in the row even though it had no value when saved.
        Assert.Equal("", rows[1].GetValue("Copies", "missing"));

        // Without rows the header is still written, and reads back as the columns.
        SpreadsheetImporter.SaveCsv(path, new Dataset { Columns = ["id", "Name", "Cost"] });
        Assert.Equal(["id", "Name", "Cost"], SpreadsheetImporter.LoadFile(path).Columns);

        File.WriteAllText(temp.File("deck.txt"), "Name\nA");
        // The format is chosen by file extension: CSV-shaped content in a .txt file is refused
        // with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => SpreadsheetImporter.LoadFile(temp.File("deck.txt")));
    }
}

public class ProjectRepositoryTests
{
    [Fact]
    public void SaveThenLoadGivesTheProjectBack()
    {
        using var temp = new TempFolder();
        var front = new Blueprint { Name = "Front" };
        // The preset sets the blueprint's pixel sizes, which the test checks again on the loaded
        // copy.
        front.ApplyPreset(PrintPreset.MpcTarot300);
        // One layer of each concrete type, so the round trip must restore each layer's own type,
        // not just a base layer.
        front.Layers.AddRange([
            new ShapeBadgeLayer { Name = "Base", ZIndex = 0, Shape = ShapeKind.Star, DataBindings = { ["FillHex"] = "Color" } },
            new ImageLayer { Name = "Art", ZIndex = 1, SourceTemplate = "{art_path}" },
            new NineSliceFrameLayer { Name = "Frame", ZIndex = 2 },
            new DynamicTextLayer { Name = "Title", ZIndex = 3, TextTemplate = "{Name} [fire]" },
            new BarcodeQrLayer { Name = "QR", ZIndex = 4 },
            new PipRepeaterLayer { Name = "Pips", ZIndex = 5, LayoutMode = PipLayoutMode.Arc },
        ]);
        front.Layers[3].Rules.Add(new StyleRule { Name = "Legend", When = { Clauses = { new ConditionClause { Column = "Rarity", Value = "Legendary" } } }, Apply = { TextColorHex = "#FF0000" } });
        var back = new Blueprint { Name = "Back" };
        // The icon's file does not exist, yet saving and loading must still keep the icon entry
        // and its Tag.
        var project = new CardProject { Name = "Deck", Blueprints = [front, back], Icons = [new IconAsset { Tag = "fire", FilePath = "/gone/fire.svg" }] };
        project.Datasets.Add(new Dataset { Name = "Main", BlueprintId = front.Id, Columns = ["Name", "Rarity"], Rows = [new DatasetRow { RowIndex = 0, Values = { ["Name"] = "A", ["Rarity"] = "Legendary" } }, new DatasetRow { RowIndex = 1, Values = { ["Name"] = "B" } }] });
        project.Datasets.Add(new Dataset { Name = "Backs", BlueprintId = back.Id, Columns = ["Name"] });
        var path = temp.File("deck.cardproj");

        // Separate repository instances save and load, so the load can rely only on the file and
        // the cache folder.
        new ProjectRepository(temp.File("cache")).Save(path, project);
        var loaded = new ProjectRepository(temp.File("cache")).Load(path);

        Assert.Equal("Deck", loaded.Name);
        Assert.Equal(["Front", "Back"], loaded.Blueprints.Select(b => b.Name));
        var layers = loaded.Blueprints[0].Layers;
        Assert.Equal(front.Layers.Select(l => l.GetType()), layers.Select(l => l.GetType()));
        Assert.Equal(PrintPreset.MpcTarot300.BleedWidthPx, loaded.Blueprints[0].BleedWidthPx);
        // The binding was saved under "FillHex" and is read back as "fillhex", so lookup on the
        // loaded bindings ignores case.
        Assert.Equal("Color", layers[0].DataBindings["fillhex"]);
        Assert.Equal("Legendary", Assert.Single(layers[3].Rules).When.Clauses[0].Value);
        Assert.Equal(["Main", "Backs"], loaded.Datasets.Select(d => d.Name));
        Assert.Equal(["A", "B"], loaded.Datasets[0].Rows.Select(r => r.GetValue("name")));
        // The link from each dataset to its blueprint survives through the Id.
        Assert.Equal(back.Id, loaded.Datasets[1].BlueprintId);
        Assert.Equal("fire", Assert.Single(loaded.Icons).Tag);
    }

    [Fact]
    public void DeletedPictureIsRestoredFromTheProjectFile()
    {
        using var temp = new TempFolder();
        var picture = temp.File("plasma.png");
        byte[] bytes = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4];
        File.WriteAllBytes(picture, bytes);
        var project = new CardProject { Blueprints = [new Blueprint { Layers = { new ImageLayer { SourceTemplate = picture } } }] };
        // The null cell checks that save and load cope with a row value that is null.
        project.Datasets.Add(new Dataset { Columns = ["art_path", "Note"], Rows = [new DatasetRow { Values = { ["art_path"] = picture, ["Note"] = null! } }] });
        var path = temp.File("deck.cardproj");
        new ProjectRepository(temp.File("cache")).Save(path, project);
        File.Delete(picture);

        var loaded = new ProjectRepository(temp.File("cache")).Load(path);

        var restored = ((ImageLayer)loaded.Blueprints[0].Layers[0]).SourceTemplate;
        Assert.StartsWith(temp.File("cache"), restored);
        Assert.Equal(bytes, File.ReadAllBytes(restored));
        Assert.Equal(restored, loaded.Datasets[0].Rows[0].GetValue("art_path"));
    }
}

public class LiveFileWatcherTests
{
    [Fact]
    public async Task RewrittenCsvReloadsOnceButNotInsideSuppressSelfWrite()
    {
        using var temp = new TempFolder();
        var path = temp.File("deck.csv");
        File.WriteAllText(path, "Name\nA\n");
        using var watcher = new LiveFileWatcher();
        // A concurrent queue is used because the FileReloaded handler may run on a thread other
        // than the test's.
        var reloads = new System.Collections.Concurrent.ConcurrentQueue<List<DatasetRow>>();
        watcher.FileReloaded += (_, rows) => reloads.Enqueue(rows);
        watcher.Watch(path);

        // A write made inside SuppressSelfWrite must not raise FileReloaded. The test waits a
        // second to give any stray event time to arrive.
        watcher.SuppressSelfWrite(() => File.WriteAllText(path, "Name\nSelf\n"));
        await Task.Delay(1000);
        Assert.Empty(reloads);

        File.WriteAllText(path, "Name\nB\nC\n");
        // Polls for up to 50 × 100 ms = 5 s for the external write to be picked up.
        for (var i = 0; i < 50 && reloads.IsEmpty; i++) await Task.Delay(100);
        // An extra half second lets a second reload from the same write arrive, so Assert.Single
        // can catch a duplicate.
        await Task.Delay(500);

        var rows = Assert.Single(reloads);
        Assert.Equal(["B", "C"], rows.Select(r => r.GetValue("Name")));
    }
}
