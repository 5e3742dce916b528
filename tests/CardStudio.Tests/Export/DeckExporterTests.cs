/*
 * Tests for DeckExporter's five export targets, all run on one 11-row deck built by Deck() with
 * two small full-bleed blueprints. Export builds a fresh deck each time, lets a test adjust
 * ExportOptions, and exports with the first blueprint as the front. Each test then decodes or
 * parses what was written to its TempFolder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CardStudio.Core.Models;
using CardStudio.Export;
using CardStudio.Tests.Data;
using SkiaSharp;

namespace CardStudio.Tests.Export;

public class DeckExporterTests
{
    /// <summary>
    /// Bleed is 200×280 and cut is 180×260, leaving a 10 px margin on each side. Safe is 160×240.
    /// The base shape covers the whole bleed, so any pixel outside the title box reads as the fill
    /// colour.
    /// </summary>
    private static Blueprint SmallCard(string name, string fill) => new()
    {
        Name = name,
        BleedWidthPx = 200, BleedHeightPx = 280, CutWidthPx = 180, CutHeightPx = 260, SafeWidthPx = 160, SafeHeightPx = 240, Dpi = 100,
        Layers =
        {
            new ShapeBadgeLayer { X = 0, Y = 0, Width = 200, Height = 280, FillHex = fill },
            new DynamicTextLayer { Name = "Title", X = 20, Y = 20, Width = 160, Height = 60, TextTemplate = "{Name} [fire]", FontSize = 20 },
        },
    };

    private static (CardProject Project, Dataset Dataset) Deck()
    {
        var front = SmallCard("Front", "#334155");
        var back = SmallCard("Hero Backside", "#7C2D12");
        var dataset = new Dataset { Name = "Main", BlueprintId = front.Id, Columns = ["Name", "back_template"] };
        // Only row 0 names a back blueprint, and it uses "hero backside" against the blueprint
        // name "Hero Backside". That match therefore ignores case.
        for (var i = 0; i < 11; i++)
            dataset.Rows.Add(new DatasetRow { RowIndex = i, Values = { ["Name"] = $"Card {i + 1}", ["back_template"] = i == 0 ? "hero backside" : "" } });
        return (new CardProject { Name = "Test Deck", Blueprints = [front, back], Datasets = [dataset] }, dataset);
    }

    private static ExportResult Export(ExportTarget target, string folder, Action<ExportOptions>? configure = null)
    {
        var (project, dataset) = Deck();
        // TtsSheetSizePx 1000 fixes the width of the Tabletop Simulator sheet, which is checked
        // later.
        var options = new ExportOptions { Target = target, OutputDirectory = folder, TtsSheetSizePx = 1000 };
        configure?.Invoke(options);
        return new DeckExporter().Export(project, dataset, project.Blueprints[0], options);
    }

    [Fact]
    public void PrintOnDemandWritesFrontAndBackPerCardAtBleedSize()
    {
        using var temp = new TempFolder();
        var result = Export(ExportTarget.PrintOnDemandPngs, temp.Path);

        // Each of the 11 cards writes a front and a back: 11 × 2 = 22 files.
        Assert.Equal(11, result.CardsExported);
        Assert.Equal(22, result.OutputFiles.Count);
        // File names use a 1-based index padded to three digits, then the card name, then the
        // side.
        using var front = SKBitmap.Decode(temp.File("001_Card 1_front.png"));
        using var heroBack = SKBitmap.Decode(temp.File("001_Card 1_back.png"));
        using var plainBack = SKBitmap.Decode(temp.File("002_Card 2_back.png"));
        Assert.Equal((200, 280), (front.Width, front.Height));
        // back_template picks the hero backside; other rows get the front layout as their back.
        Assert.Equal(new SKColor(0x7C, 0x2D, 0x12), heroBack.GetPixel(100, 270));
        Assert.Equal(new SKColor(0x33, 0x41, 0x55), plainBack.GetPixel(100, 270));
    }

    [Fact]
    public void PrintAndPlayPdfHasNineCardPagesEachFollowedByItsBacks()
    {
        using var temp = new TempFolder();
        var result = Export(ExportTarget.PrintAndPlayPdf, temp.Path, o => o.IncludeDuplexBacks = true);

        var bytes = File.ReadAllBytes(Assert.Single(result.OutputFiles));
        var text = Encoding.Latin1.GetString(bytes);
        Assert.StartsWith("%PDF-", text);
        // The %%EOF trailer must sit within the last 32 characters of the file.
        Assert.Contains("%%EOF", text[^32..]);
        // 11 cards at nine per page make 2 front pages, each followed by a backs page: 4 pages.
        // That gives 11 front images plus 11 back images = 22 images.
        Assert.Equal(4, Regex.Matches(text, @"/Type\s*/Page\b").Count);
        Assert.Equal(22, Regex.Matches(text, @"/Subtype\s*/Image").Count);
    }

    [Fact]
    public void TabletopSimulatorSheetBackAndSavedObjectAgree()
    {
        using var temp = new TempFolder();
        var result = Export(ExportTarget.TabletopSimulator, temp.Path);

        // The expected order is sheet, saved object, then the shared back image.
        Assert.Equal(["TTS_DeckSheet_1.png", "TTS_SavedObject.json", "TTS_DeckBack.png"], result.OutputFiles.Select(Path.GetFileName));
        using var sheet = SKBitmap.Decode(temp.File("TTS_DeckSheet_1.png"));
        Assert.Equal(1000, sheet.Width);
        using var json = JsonDocument.Parse(File.ReadAllText(temp.File("TTS_SavedObject.json")));
        var deck = json.RootElement.GetProperty("ObjectStates")[0];
        var ids = deck.GetProperty("DeckIDs").EnumerateArray().Select(e => e.GetInt32()).ToList();
        // The IDs follow the Tabletop Simulator scheme of deck key × 100 + position: deck "1" with
        // positions 0–10 gives 100–110.
        Assert.Equal(Enumerable.Range(100, 11), ids);
        var custom = deck.GetProperty("CustomDeck").GetProperty("1");
        // Face and back URLs are the local paths of the files just written.
        Assert.Equal(temp.File("TTS_DeckSheet_1.png"), custom.GetProperty("FaceURL").GetString());
        Assert.Equal(temp.File("TTS_DeckBack.png"), custom.GetProperty("BackURL").GetString());
    }

    [Fact]
    public void GameEngineWritesCutSizePngsInRowOrderAndResolvedText()
    {
        using var temp = new TempFolder();
        var result = Export(ExportTarget.GameEngineJsonAndPngs, temp.Path);

        // 11 card PNGs plus cards_data.json make 12 files, with the PNGs first in row order.
        Assert.Equal(12, result.OutputFiles.Count);
        Assert.Equal("001_Card 1.png", Path.GetFileName(result.OutputFiles[0]));
        Assert.Equal("011_Card 11.png", Path.GetFileName(result.OutputFiles[10]));
        using var card = SKBitmap.Decode(result.OutputFiles[0]);
        // Game engine images are trimmed to the 180×260 cut size, not the 200×280 bleed.
        Assert.Equal((180, 260), (card.Width, card.Height));
        using var json = JsonDocument.Parse(File.ReadAllText(temp.File("cards_data.json")));
        var second = json.RootElement[1];
        Assert.Equal(180, second.GetProperty("widthPx").GetInt32());
        // Text values are keyed by layer Name. The [fire] tag stays as literal text in the
        // resolved value.
        Assert.Equal("Card 2 [fire]", second.GetProperty("resolvedTextValues").GetProperty("Title").GetString());
    }

    [Fact]
    public void FoundryZipHoldsWebpCardsAndManifest()
    {
        using var temp = new TempFolder();
        var result = Export(ExportTarget.FoundryVttWebpZip, temp.Path);

        using var zip = ZipFile.OpenRead(Assert.Single(result.OutputFiles));
        // Only entries under cards/ ending in .webp count, so the manifest is not counted as a
        // card.
        var cards = zip.Entries.Where(e => e.FullName.StartsWith("cards/") && e.FullName.EndsWith(".webp")).ToList();
        Assert.Equal(11, cards.Count);
        using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
        Assert.Equal("Test Deck", manifest.RootElement.GetProperty("name").GetString());
        Assert.Equal(11, manifest.RootElement.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public void TrialModeWritesFiveWatermarkedCards()
    {
        using var full = new TempFolder();
        using var trial = new TempFolder();
        // A full export to a separate folder gives a baseline to compare the trial image against.
        Export(ExportTarget.GameEngineJsonAndPngs, full.Path);
        var result = Export(ExportTarget.GameEngineJsonAndPngs, trial.Path, o => o.IsTrialMode = true);

        // Trial mode stops after 5 of the 11 rows.
        Assert.Equal(5, result.CardsExported);
        Assert.Equal(5, Directory.GetFiles(trial.Path, "*.png").Length);
        // Card 1's trial image differs from its full export, which shows the watermark changes the
        // pixels.
        Assert.NotEqual(File.ReadAllBytes(full.File("001_Card 1.png")), File.ReadAllBytes(trial.File("001_Card 1.png")));
    }
}
