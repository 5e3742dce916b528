/*
 * Turns a dataset's rows into card images with a blueprint and packages them for one of five
 * destinations: numbered PNG files, a 3x3 print-and-play PDF, Tabletop Simulator sheets with a
 * saved-object JSON, engine PNGs with a JSON data file, or a WebP zip with a manifest. Export
 * applies the trial-mode row cap and watermark once, then dispatches on the target, so every path
 * renders with the same rows, icon lookup and watermark. The PNG, PDF and engine paths render rows
 * with Parallel.For and write results into row-indexed slots or sort them afterwards, so their
 * output follows dataset order. The Tabletop and zip paths render rows one at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.IO.Compression;
using CardStudio.Core.Models;
using CardStudio.Core.Text;
using CardStudio.Rendering;
using SkiaSharp;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
namespace CardStudio.Export;

public sealed class DeckExporter
{
    /// <summary>
    /// QuestPDF needs a license type set before any document is generated, and the static
    /// constructor sets it once, before the first export runs.
    /// </summary>
    static DeckExporter() => QuestPDF.Settings.License = LicenseType.Professional;

    public ExportResult Export(CardProject project, Dataset dataset, Blueprint blueprint, ExportOptions options, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(options.OutputDirectory);
        // Icon tags are looked up without regard to case, so two icons whose tags differ only in
        // case make ToDictionary throw before anything is rendered.
        var icons = project.Icons.ToDictionary(i => i.Tag, StringComparer.OrdinalIgnoreCase);
        // In trial mode only the first TrialMaxCards rows are exported (five by default), and
        // every card gets the watermark text. Otherwise the watermark stays null.
        var rows = options.IsTrialMode ? dataset.Rows.Take(options.TrialMaxCards).ToList() : dataset.Rows.ToList();
        string? watermark = options.IsTrialMode ? options.TrialWatermark : null;
        return options.Target switch
        {
            ExportTarget.PrintOnDemandPngs => ExportPodPngs(project, blueprint, rows, icons, options, watermark, progress, ct),
            ExportTarget.PrintAndPlayPdf => ExportPnpPdf(project, blueprint, rows, icons, options, watermark, progress, ct),
            ExportTarget.TabletopSimulator => ExportTabletopSimulator(blueprint, rows, icons, options, watermark, progress, ct),
            ExportTarget.GameEngineJsonAndPngs => ExportGameEngine(blueprint, rows, icons, options, watermark, progress, ct),
            ExportTarget.FoundryVttWebpZip => ExportFoundryVttZip(project, blueprint, rows, icons, options, watermark, progress, ct),
            _ => throw new NotSupportedException($"Unsupported export target: {options.Target}")
        };
    }

    /// <summary>
    /// Chooses a row's back design from its back_template column by matching a project blueprint's
    /// Name or Id, ignoring case. The first match wins. A blank value or an unmatched name returns
    /// the fallback.
    /// </summary>
    private static Blueprint ResolveBackBlueprint(CardProject project, DatasetRow row, Blueprint fallback)
    {
        var backName = row.GetValue("back_template", "").Trim();
        if (!string.IsNullOrEmpty(backName))
        {
            var match = project.Blueprints.FirstOrDefault(b => string.Equals(b.Name, backName, StringComparison.OrdinalIgnoreCase) || string.Equals(b.Id, backName, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        return fallback;
    }

    private static ExportResult ExportPodPngs(CardProject project, Blueprint blueprint, List<DatasetRow> rows, IReadOnlyDictionary<string, IconAsset> icons, ExportOptions options, string? watermark, IProgress<double>? progress, CancellationToken ct)
    {
        // When any single row names a back template, every row gets a back. Rows without one use
        // options.BackBlueprint, or the front blueprint if that is null.
        bool hasBacks = options.IncludeDuplexBacks || rows.Any(r => !string.IsNullOrWhiteSpace(r.GetValue("back_template", "")));
        var files = new ConcurrentBag<string>();
        int completed = 0;
        Parallel.For(0, rows.Count, new ParallelOptions { CancellationToken = ct }, i =>
        {
            // Each iteration creates and disposes its own renderer, so no renderer instance is
            // shared between parallel threads.
            using var renderer = new CardRenderer();
            var row = rows[i];
            using var image = renderer.RenderBitmap(blueprint, row, icons, includePrintGuides: false, trimToCutSize: false, watermarkText: watermark);
            string safeName = SanitizeFileName(row.GetValue("Name", $"Card_{i + 1}"));
            // The 1-based index is zero-padded to three digits. Row 0 named "Goblin King" becomes
            // "001_Goblin King_front.png", and rows with the same name still get distinct files.
            string front = Path.Combine(options.OutputDirectory, $"{i + 1:D3}_{safeName}_front.png");
            SavePng(image, front);
            files.Add(front);
            if (hasBacks)
            {
                var backBlueprint = ResolveBackBlueprint(project, row, options.BackBlueprint ?? blueprint);
                using var backImage = renderer.RenderBitmap(backBlueprint, row, icons, includePrintGuides: false, trimToCutSize: false, watermarkText: watermark);
                string back = Path.Combine(options.OutputDirectory, $"{i + 1:D3}_{safeName}_back.png");
                SavePng(backImage, back);
                files.Add(back);
            }
            // The counter is incremented atomically because iterations finish out of order. Each
            // report is the fraction of rows done, and Math.Max keeps the division defined.
            int done = Interlocked.Increment(ref completed);
            progress?.Report((double)done / Math.Max(1, rows.Count));
        });
        // The bag holds paths in completion order. Sorting by name restores row order because of
        // the zero-padded prefix, which holds for indices up to 999.
        return new ExportResult(rows.Count, files.OrderBy(f => f).ToList());
    }

    private static ExportResult ExportPnpPdf(CardProject project, Blueprint blueprint, List<DatasetRow> rows, IReadOnlyDictionary<string, IconAsset> icons, ExportOptions options, string? watermark, IProgress<double>? progress, CancellationToken ct)
    {
        // Fronts, and backs when asked for, are rendered in parallel.
        var frontPngs = new byte[rows.Count][];
        // The arrays are indexed by row, so the parallel render still yields pages in dataset
        // order. The back array exists only when duplex backs are requested.
        var backPngs = options.IncludeDuplexBacks ? new byte[rows.Count][] : null;
        int completed = 0;
        Parallel.For(0, rows.Count, new ParallelOptions { CancellationToken = ct }, i =>
        {
            using var renderer = new CardRenderer();
            using var image = renderer.RenderBitmap(blueprint, rows[i], icons, includePrintGuides: false, trimToCutSize: true, watermarkText: watermark);
            frontPngs[i] = EncodePngBytes(image);
            if (backPngs is not null)
            {
                var backBlueprint = ResolveBackBlueprint(project, rows[i], options.BackBlueprint ?? blueprint);
                using var backImage = renderer.RenderBitmap(backBlueprint, rows[i], icons, includePrintGuides: false, trimToCutSize: true, watermarkText: watermark);
                backPngs[i] = EncodePngBytes(backImage);
            }
            int done = Interlocked.Increment(ref completed);
            // Rendering is scaled to the first 80% of progress. The remaining 20% covers PDF
            // assembly, reported as a single jump to 1.0 at the end.
            progress?.Report((double)done / Math.Max(1, rows.Count) * 0.8);
        });
        var pageSize = options.PaperSize == PnpPaperSize.A4 ? PageSizes.A4 : PageSizes.Letter;
        // Converts the cut size from pixels to PDF points at 72 per inch. For example, 750 px at
        // 300 dpi is 2.5 in, or 180 pt.
        float cardWidthPt = blueprint.CutWidthPx / (float)blueprint.Dpi * 72f;
        float cardHeightPt = blueprint.CutHeightPx / (float)blueprint.Dpi * 72f;
        string pdfPath = Path.Combine(options.OutputDirectory, "PrintAndPlay_3x3.pdf");
        Document.Create(container =>
        {
            // Each page takes up to nine cards. With 20 rows the offsets are 0, 9 and 18, giving
            // three front pages, and the last one fills two cells. Empty cells still draw their
            // grey border.
            for (int offset = 0; offset < frontPngs.Length; offset += 9)
            {
                var slice = frontPngs.Skip(offset).Take(9).ToList();
                container.Page(page =>
                {
                    page.Size(pageSize);
                    // 18 pt is a quarter-inch margin, and the grid is centred inside it.
                    page.Margin(18);
                    page.Content().AlignCenter().AlignMiddle().Table(table =>
                    {
                        table.ColumnsDefinition(cols => { for (int c = 0; c < 3; c++) cols.ConstantColumn(cardWidthPt); });
                        for (int r = 0; r < 3; r++)
                            for (int c = 0; c < 3; c++)
                            {
                                int idx = r * 3 + c;
                                var cell = table.Cell().Row((uint)(r + 1)).Column((uint)(c + 1)).Width(cardWidthPt).Height(cardHeightPt).Border(0.5f).BorderColor(Colors.Grey.Lighten2);
                                if (idx < slice.Count)
                                    cell.Image(slice[idx]).FitArea();
                            }
                    });
                });

                // When backs are on, each front page is followed directly by its back page, so the
                // pages alternate front and back for duplex printing.
                if (backPngs is not null)
                {
                    var backSlice = backPngs.Skip(offset).Take(9).ToList();
                    container.Page(page =>
                    {
                        page.Size(pageSize);
                        page.Margin(18);
                        page.Content().AlignCenter().AlignMiddle().Table(table =>
                        {
                            table.ColumnsDefinition(cols => { for (int c = 0; c < 3; c++) cols.ConstantColumn(cardWidthPt); });
                            for (int r = 0; r < 3; r++)
                                for (int c = 0; c < 3; c++)
                                {
                                    // Columns are mirrored so a back sits behind its front once
                                    // the sheet is flipped left to right. The card in front cell
                                    // (0,0) appears in back column 2. In a partial sheet of two
                                    // cards, the backs fill top-row columns 2 and 1.
                                    int sheetIndex = r * 3 + (2 - c);
                                    var cell = table.Cell().Row((uint)(r + 1)).Column((uint)(c + 1)).Width(cardWidthPt).Height(cardHeightPt).Border(0.5f).BorderColor(Colors.Grey.Lighten2);
                                    if (sheetIndex < backSlice.Count)
                                        cell.Image(backSlice[sheetIndex]).FitArea();
                                }
                        });
                    });
                }
            }
        }).GeneratePdf(pdfPath);
        progress?.Report(1.0);
        return new ExportResult(rows.Count, new[] { pdfPath });
    }

    private static ExportResult ExportTabletopSimulator(Blueprint blueprint, List<DatasetRow> rows, IReadOnlyDictionary<string, IconAsset> icons, ExportOptions options, string? watermark, IProgress<double>? progress, CancellationToken ct)
    {
        int sizePx = options.TtsSheetSizePx;
        // The sheet is a square cut into a 10 by 7 grid. With the default 4096 px, cells are 409
        // by 585 px, and each card is scaled into its cell rectangle.
        int cellW = sizePx / 10;
        int cellH = sizePx / 7;
        var paths = new List<string>();
        var customDecks = new Dictionary<string, object>();
        var deckIds = new List<int>();

        string backPath = Path.Combine(options.OutputDirectory, "TTS_DeckBack.png");
        // A single back image is shared by all sheets. It is rendered from BackBlueprint with no
        // row data when one is set, otherwise it is a plain generated back at the front's cut
        // size.
        using (var renderer = new CardRenderer())
        using (var backBmp = options.BackBlueprint is not null
            ? renderer.RenderBitmap(options.BackBlueprint, null, icons, includePrintGuides: false, trimToCutSize: true, watermarkText: watermark)
            : CreatePlainCardBack(blueprint))
        {
            SavePng(backBmp, backPath);
        }

        // Each sheet holds up to 70 cards, so 150 rows need three sheets. With no rows there are
        // no sheets, but the back image and an empty deck JSON are still written.
        int sheets = (int)Math.Ceiling(rows.Count / 70.0);
        int done = 0;
        for (int sheet = 0; sheet < sheets; sheet++)
        {
            ct.ThrowIfCancellationRequested();
            var slice = rows.Skip(sheet * 70).Take(70).ToList();
            using var bmp = new SKBitmap(new SKImageInfo(sizePx, sizePx, SKColorType.Rgba8888, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bmp);
            // Cells with no card stay black on the last, partly filled sheet.
            canvas.Clear(SKColors.Black);
            using var renderer = new CardRenderer();
            using var paint = new SKPaint { IsAntialias = true };
            for (int i = 0; i < slice.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                using var img = renderer.RenderBitmap(blueprint, slice[i], icons, includePrintGuides: false, trimToCutSize: true, watermarkText: watermark);
                int col = i % 10;
                int row = i / 10;
                var dest = new SKRect(col * cellW, row * cellH, (col + 1) * cellW, (row + 1) * cellH);
                canvas.DrawBitmap(img, dest, paint);
                // Each ID is the 1-based sheet number times 100 plus the card's position on the
                // sheet. The sixth card on sheet 2 gets 205, which refers to CustomDeck entry "2"
                // at position 5.
                int deckId = (sheet + 1) * 100 + i;
                deckIds.Add(deckId);
                done++;
                progress?.Report((double)done / Math.Max(1, rows.Count));
            }
            string sheetPath = Path.Combine(options.OutputDirectory, $"TTS_DeckSheet_{sheet + 1}.png");
            SavePng(bmp, sheetPath);
            paths.Add(sheetPath);
            // The face and back URLs are absolute local file paths. UniqueBack false tells the
            // deck to use the one back image for every card on the sheet.
            customDecks[(sheet + 1).ToString()] = new { FaceURL = Path.GetFullPath(sheetPath), BackURL = Path.GetFullPath(backPath), NumWidth = 10, NumHeight = 7, BackIsHidden = true, UniqueBack = false };
        }

        var savedObject = new
        {
            SaveName = "CardStudio_Deck",
            ObjectStates = new[]
            {
                new
                {
                    Name = "DeckCustom",
                    Transform = new { posX = 0f, posY = 1f, posZ = 0f, rotX = 0f, rotY = 180f, rotZ = 180f, scaleX = 1f, scaleY = 1f, scaleZ = 1f },
                    Nickname = "CardStudio Deck",
                    DeckIDs = deckIds,
                    CustomDeck = customDecks
                }
            }
        };
        string jsonPath = Path.Combine(options.OutputDirectory, "TTS_SavedObject.json");
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(savedObject, new JsonSerializerOptions { WriteIndented = true }));
        paths.Add(jsonPath);
        paths.Add(backPath);
        return new ExportResult(rows.Count, paths);
    }

    /// <summary>
    /// Draws a fallback back at the blueprint's cut size: a dark fill with an inset rounded
    /// outline. The caller owns and disposes the returned bitmap.
    /// </summary>
    private static SKBitmap CreatePlainCardBack(Blueprint blueprint)
    {
        var bmp = new SKBitmap(new SKImageInfo(blueprint.CutWidthPx, blueprint.CutHeightPx, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(new SKColor(31, 41, 55));
        // The inset and corner radius are 6% of the shorter side, and the stroke is a quarter of
        // that. A 750x1050 card gets a 45 px inset and an 11.25 px stroke.
        float border = Math.Min(bmp.Width, bmp.Height) * 0.06f;
        using var paint = new SKPaint { Color = new SKColor(148, 163, 184), Style = SKPaintStyle.Stroke, StrokeWidth = border / 4, IsAntialias = true };
        canvas.DrawRoundRect(new SKRect(border, border, bmp.Width - border, bmp.Height - border), border, border, paint);
        return bmp;
    }

    private static ExportResult ExportGameEngine(Blueprint blueprint, List<DatasetRow> rows, IReadOnlyDictionary<string, IconAsset> icons, ExportOptions options, string? watermark, IProgress<double>? progress, CancellationToken ct)
    {
        var files = new List<string>();
        var cardEntries = new object?[rows.Count];
        var pngPaths = new string[rows.Count];
        int completed = 0;

        // Text layers are collected once before the loop. Every row is then resolved against the
        // same list.
        var textLayers = blueprint.Layers.OfType<DynamicTextLayer>().ToList();

        Parallel.For(0, rows.Count, new ParallelOptions { CancellationToken = ct }, i =>
        {
            using var renderer = new CardRenderer();
            var row = rows[i];
            using var image = renderer.RenderBitmap(blueprint, row, icons, includePrintGuides: false, trimToCutSize: true, watermarkText: watermark);
            string safeName = SanitizeFileName(row.GetValue("Name", $"Card_{i + 1}"));
            string filename = $"{i + 1:D3}_{safeName}.png";
            string path = Path.Combine(options.OutputDirectory, filename);
            SavePng(image, path);
            pngPaths[i] = path;

            var resolvedTextValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var layer in textLayers)
                resolvedTextValues[layer.Name] = InlineTextParser.ToPlainText(layer.TextTemplate, row);

            // id is the zero-based row index, while the filename prefix is 1-based. The entry is
            // stored at the row's slot, so the JSON array keeps dataset order even though rows
            // finish in parallel.
            cardEntries[i] = new { id = i, sourceId = row.Id, filename, widthPx = blueprint.CutWidthPx, heightPx = blueprint.CutHeightPx, values = row.Values, resolvedTextValues };
            int done = Interlocked.Increment(ref completed);
            progress?.Report((double)done / Math.Max(1, rows.Count));
        });

        // The result lists all PNGs in row order, followed by the JSON file.
        files.AddRange(pngPaths);
        string jsonPath = Path.Combine(options.OutputDirectory, "cards_data.json");
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(cardEntries, new JsonSerializerOptions { WriteIndented = true }));
        files.Add(jsonPath);
        return new ExportResult(rows.Count, files);
    }

    private static ExportResult ExportFoundryVttZip(CardProject project, Blueprint blueprint, List<DatasetRow> rows, IReadOnlyDictionary<string, IconAsset> icons, ExportOptions options, string? watermark, IProgress<double>? progress, CancellationToken ct)
    {
        string zipPath = Path.Combine(options.OutputDirectory, SanitizeFileName(project.Name) + "_FoundryVTT.zip");
        var entries = new List<object>();
        using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
        using (var archive = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            // The loop is sequential and reuses one renderer because every card is written into
            // the same ZipArchive.
            using var renderer = new CardRenderer();
            for (int i = 0; i < rows.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var row = rows[i];
                using var image = renderer.RenderBitmap(blueprint, row, icons, includePrintGuides: false, trimToCutSize: true, watermarkText: watermark);
                using var skImage = SKImage.FromBitmap(image);
                // Cards are stored as WebP at quality 90, under a cards/ folder inside the zip.
                using var data = skImage.Encode(SKEncodedImageFormat.Webp, 90);
                string cardFile = $"{i + 1:D3}_{SanitizeFileName(row.GetValue("Name", $"Card_{i + 1}"))}.webp";
                using (var stream = archive.CreateEntry("cards/" + cardFile, CompressionLevel.Optimal).Open())
                    data.SaveTo(stream);
                // The default name here uses a space ("Card 3") while the file name default uses
                // an underscore. Type falls back to "card".
                entries.Add(new { name = row.GetValue("Name", $"Card {i + 1}"), type = row.GetValue("Type", "card"), file = "cards/" + cardFile, values = row.Values });
                progress?.Report((double)(i + 1) / Math.Max(1, rows.Count));
            }
            // The manifest is written after all card entries, so its item list matches the zip
            // contents. The archive is closed by the enclosing using before the path is returned.
            var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
            using (var stream = manifestEntry.Open())
            using (var writer = new StreamWriter(stream))
                writer.Write(JsonSerializer.Serialize(new { name = project.Name, items = entries }, new JsonSerializerOptions { WriteIndented = true }));
        }
        return new ExportResult(rows.Count, new[] { zipPath });
    }

    private static void SavePng(SKBitmap bitmap, string path)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        // FileMode.Create overwrites any existing file with the same name, so repeating an export
        // replaces earlier output.
        using var stream = File.Open(path, FileMode.Create, FileAccess.Write);
        data.SaveTo(stream);
    }

    /// <summary>
    /// Keeps the encoded PNG in memory, because the PDF pages embed image bytes rather than file
    /// paths.
    /// </summary>
    private static byte[] EncodePngBytes(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name on the current platform becomes an
        // underscore, then the result is trimmed. "Fire/Ice" becomes "Fire_Ice".
        var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // A name that is empty after trimming becomes "Card", so a file name never starts with an
        // empty segment.
        return string.IsNullOrEmpty(sanitized) ? "Card" : sanitized;
    }
}

public sealed class ExportOptions
{
    public ExportTarget Target { get; set; }
    /// <summary>
    /// Export passes this to Directory.CreateDirectory, which rejects the empty default, so callers
    /// must set a path.
    /// </summary>
    public string OutputDirectory { get; set; } = string.Empty;
    public PnpPaperSize PaperSize { get; set; }
    /// <summary>
    /// This affects the PNG and PDF targets. For PNGs, a back_template value in any row also turns
    /// backs on.
    /// </summary>
    public bool IncludeDuplexBacks { get; set; }
    /// <summary>
    /// Used as the default back when a row names no template, and as the single shared back for
    /// Tabletop sheets.
    /// </summary>
    public Blueprint? BackBlueprint { get; set; }
    /// <summary>
    /// Tabletop sheets are square with this edge length, and the cell size is derived from it by
    /// integer division.
    /// </summary>
    public int TtsSheetSizePx { get; set; } = 4096;
    public bool IsTrialMode { get; set; }
    public int TrialMaxCards { get; set; } = 5;
    public string TrialWatermark { get; set; } = "Prototype — Created with CardStudio";
}
