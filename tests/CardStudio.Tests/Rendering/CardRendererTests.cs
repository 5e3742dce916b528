/*
 * Tests the card renderer by building small blueprints in code, rendering each one over a black
 * background and probing the pixels. Card, Row and Render wrap blueprint and row construction, and
 * Render makes and disposes a fresh renderer on every call, so renders share no state except the
 * static empty icon table. Assertions either read single pixels or count the pixels in a rectangle
 * that pass a colour test, which keeps them tolerant of anti-aliased edges. Each test covers one
 * layer kind together with the bindings, style rules, opacity and fallbacks that change how it
 * draws.
 */
using CardStudio.Core.Models;
using CardStudio.Rendering;
using CardStudio.Tests.Data;
using SkiaSharp;

namespace CardStudio.Tests.Rendering;

public class CardRendererTests
{
    /// <summary>
    /// Empty, case-insensitive icon table passed whenever a test supplies no icons of its own.
    /// Tests that need icons build their own dictionaries, so this one is never written to.
    /// </summary>
    private static readonly Dictionary<string, IconAsset> NoIcons = new(StringComparer.OrdinalIgnoreCase);

    private static Blueprint Card(params LayerBase[] layers)
    {
        // A black background makes every undrawn pixel pass IsBlack, which the visibility, corner
        // and placeholder checks depend on.
        var blueprint = new Blueprint { BackgroundHex = "#000000" };
        blueprint.Layers.AddRange(layers);
        return blueprint;
    }

    private static DatasetRow Row(params (string Key, string Value)[] cells)
    {
        var row = new DatasetRow();
        // Assigning through the indexer means a repeated key overwrites the earlier value instead
        // of throwing.
        foreach (var (key, value) in cells) row.Values[key] = value;
        return row;
    }

    private static SKBitmap Render(Blueprint blueprint, DatasetRow? row = null, string? watermark = null, bool trim = false, Dictionary<string, IconAsset>? icons = null)
    {
        // The renderer is disposed as soon as RenderBitmap returns, so the returned bitmap
        // outlives it; every caller owns that bitmap and disposes it.
        using var renderer = new CardRenderer();
        return renderer.RenderBitmap(blueprint, row ?? Row(), icons ?? NoIcons, trimToCutSize: trim, watermarkText: watermark);
    }

    /// <summary>A rule that applies <paramref name="apply"/> to cards whose Rarity is Legendary.</summary>
    private static StyleRule WhenLegendary(LayerOverrides apply) => new()
    {
        When = { Clauses = { new ConditionClause { Column = "Rarity", Operator = ConditionOperator.Equals, Value = "Legendary" } } },
        Apply = apply,
    };

    /// <summary>
    /// Scans a half-open rectangle: Left and Top are included, Right and Bottom are not. For
    /// example, SKRectI(100, 100, 400, 400) covers 300 x 300 = 90,000 pixels.
    /// </summary>
    private static int CountPixels(SKBitmap bitmap, SKRectI area, Func<SKColor, bool> match)
    {
        var count = 0;
        for (var y = area.Top; y < area.Bottom; y++)
            for (var x = area.Left; x < area.Right; x++)
                if (match(bitmap.GetPixel(x, y))) count++;
        return count;
    }

    /// <summary>
    /// A threshold of 10 per channel accepts near-black anti-aliased fringes, so the check does not
    /// demand an exact zero.
    /// </summary>
    private static bool IsBlack(SKColor c) => c.Red < 10 && c.Green < 10 && c.Blue < 10;

    [Fact]
    public void ShapeFillBindingsRulesAndVisibility()
    {
        // FillHex is bound to the Color column and Visible to the Show column. With an empty row,
        // both fall back to the layer's own values.
        var shape = new ShapeBadgeLayer { X = 100, Y = 100, Width = 200, Height = 200, FillHex = "#FF0000", DataBindings = { ["FillHex"] = "Color", ["Visible"] = "Show" } };
        var star = new ShapeBadgeLayer { X = 400, Y = 100, Width = 200, Height = 200, Shape = ShapeKind.Star, FillHex = "#FFFFFF" };
        // The star's blue override applies only to rows whose Rarity matches Legendary.
        star.Rules.Add(WhenLegendary(new LayerOverrides { FillHex = "#0000FF" }));

        using (var plain = Render(Card(shape, star)))
        {
            // Point (200, 200) is the shape's centre (100 + 200 / 2); (500, 200) is the star's
            // centre.
            Assert.Equal(new SKColor(255, 0, 0), plain.GetPixel(200, 200));
            Assert.Equal(SKColors.White, plain.GetPixel(500, 200));
            // The star leaves its corners empty.
            Assert.True(IsBlack(plain.GetPixel(405, 105)));
        }
        // Rarity is written here in lower case, yet the star is expected to turn blue, so the
        // rule's Equals comparison must ignore case.
        using (var bound = Render(Card(shape, star), Row(("Color", "#00FF00"), ("Rarity", "legendary"))))
        {
            Assert.Equal(new SKColor(0, 255, 0), bound.GetPixel(200, 200));
            Assert.Equal(new SKColor(0, 0, 255), bound.GetPixel(500, 200));
        }
        // A Show value of "0" hides the layer, so its centre shows the black background.
        using var hidden = Render(Card(shape), Row(("Show", "0")));
        Assert.True(IsBlack(hidden.GetPixel(200, 200)));
    }

    [Fact]
    public void QrCodeHasDarkAndLightModules()
    {
        // The {id} template expands to the row's id value, which becomes the encoded text.
        using var bitmap = Render(Card(new BarcodeQrLayer { X = 100, Y = 100, Width = 300, Height = 300, ValueTemplate = "{id}" }), Row(("id", "CYB-01")));
        var area = new SKRectI(100, 100, 400, 400);
        // More than 1000 dark pixels and more than 1000 white pixels out of 90,000 show that both
        // module colours appear, rather than one solid block.
        Assert.True(CountPixels(bitmap, area, IsBlack) > 1000);
        Assert.True(CountPixels(bitmap, area, c => c == SKColors.White) > 1000);
    }

    [Fact]
    public void PipsDrawInARowAndInAnArc()
    {
        // No count is set on either layer, yet three pips are expected from a row whose Stars
        // value is 3.
        var row = new PipRepeaterLayer { X = 100, Y = 100, Width = 600, Height = 100, PipSize = 40, PipSpacing = 10, TintHex = "#FACC15" };
        var arc = new PipRepeaterLayer { X = 100, Y = 400, Width = 600, Height = 300, PipSize = 40, LayoutMode = PipLayoutMode.Arc, TintHex = "#FACC15" };
        using var bitmap = Render(Card(row, arc), Row(("Stars", "3")));
        // The tint #FACC15 is red 250, green 204, blue 21, which passes these loose thresholds
        // despite anti-aliasing.
        static bool Yellow(SKColor c) => c.Red > 200 && c.Green > 150 && c.Blue < 100;

        // Three pips of a row sit on its middle line; the arc's middle pip stands above its outer ones.
        Assert.Equal(3, Enumerable.Range(100, 600).Select(x => Yellow(bitmap.GetPixel(x, 150))).Zip(Enumerable.Range(99, 600).Select(x => Yellow(bitmap.GetPixel(x, 150)))).Count(p => p.First && !p.Second));
        // The arc's top is the first y from 400 downward that holds any yellow pixel. Five pixels
        // below it, x 400 (the centre, 100 + 600 / 2) must be yellow and x 250 must not, so the
        // middle pip stands highest.
        var arcTop = Enumerable.Range(400, 300).First(y => Enumerable.Range(100, 600).Any(x => Yellow(bitmap.GetPixel(x, y))));
        Assert.True(Yellow(bitmap.GetPixel(400, arcTop + 5)));
        Assert.False(Yellow(bitmap.GetPixel(250, arcTop + 5)));
        // The left half of the arc still holds over 500 yellow pixels, so the outer pips exist;
        // they just sit lower.
        Assert.True(CountPixels(bitmap, new SKRectI(100, 400, 400, 700), Yellow) > 500);
    }

    [Fact]
    public void TextAndColouredInlineIconsDraw()
    {
        var text = new DynamicTextLayer { X = 50, Y = 50, Width = 700, Height = 200, TextTemplate = "{Name}", FontSize = 60, TextColorHex = "#FFFFFF" };
        // The template holds only an inline icon tag with a colour suffix. With no custom icons
        // passed, the drawn shield is the built-in one.
        var icon = new DynamicTextLayer { X = 50, Y = 400, Width = 700, Height = 200, TextTemplate = "[shield:blue]", FontSize = 100 };

        using var bitmap = Render(Card(text, icon), Row(("Name", "Plasma")));

        // White text counts as any pixel with red above 200 inside the upper box.
        Assert.True(CountPixels(bitmap, new SKRectI(50, 50, 750, 250), c => c.Red > 200) > 200);
        // The lower layer holds no text besides the icon, so its blue-dominant pixels come from
        // the coloured icon.
        Assert.True(CountPixels(bitmap, new SKRectI(50, 400, 750, 600), c => c.Blue > 200 && c.Red < 50) > 1000);

        // The text colour follows a colour column and a matching rule's tint.
        static bool Magenta(SKColor c) => c.Red > 200 && c.Blue > 200 && c.Green < 50;
        // The binding key is TintHex, not TextColorHex, yet the text itself changes colour.
        text.DataBindings["TintHex"] = "Color";
        using (var bound = Render(Card(text), Row(("Name", "Plasma"), ("Color", "#FF00FF"))))
            Assert.True(CountPixels(bound, new SKRectI(50, 50, 750, 250), Magenta) > 200);
        // Bindings are cleared first, so in the next render only the rule can produce magenta.
        text.DataBindings.Clear();
        text.Rules.Add(WhenLegendary(new LayerOverrides { TintHex = "#FF00FF" }));
        using (var ruled = Render(Card(text), Row(("Name", "Plasma"), ("Rarity", "Legendary"))))
            Assert.True(CountPixels(ruled, new SKRectI(50, 50, 750, 250), Magenta) > 200);

        // An icon file that is not readable SVG falls back to the built-in icon.
        using var temp = new TempFolder();
        // The file has an .svg name but plain text content.
        var garbage = temp.File("garbage.svg");
        File.WriteAllText(garbage, "hello");
        // The table is keyed by the tag used in the template, case-insensitively like NoIcons.
        var icons = new Dictionary<string, IconAsset>(StringComparer.OrdinalIgnoreCase) { ["shield"] = new() { Tag = "shield", FilePath = garbage } };
        using var fallback = Render(Card(icon), icons: icons);
        Assert.True(CountPixels(fallback, new SKRectI(50, 400, 750, 600), c => c.Blue > 200 && c.Red < 50) > 1000);

        // A PNG icon fades with the layer's opacity, as SVG and built-in icons do.
        var png = temp.File("blue.png");
        // Writes a 16 x 16 solid blue PNG, encoded at quality 100.
        using (var blue = new SKBitmap(16, 16)) { blue.Erase(SKColors.Blue); File.WriteAllBytes(png, blue.Encode(SKEncodedImageFormat.Png, 100).ToArray()); }
        icons["shield"] = new() { Tag = "shield", FilePath = png };
        icon.TextTemplate = "[shield]";
        // At 0.5 opacity, full blue (255) over black comes out near 128. That lands inside the
        // 100–160 window, and no pixel may keep blue above 200.
        icon.Opacity = 0.5f;
        using var faded = Render(Card(icon), icons: icons);
        Assert.True(CountPixels(faded, new SKRectI(50, 400, 750, 600), c => c.Blue > 100 && c.Blue < 160) > 1000);
        Assert.Equal(0, CountPixels(faded, new SKRectI(50, 400, 750, 600), c => c.Blue > 200));
    }

    [Fact]
    public void MissingPictureDrawsPlaceholderOnlyWhenAsked()
    {
        // The template expands to a path where no file exists.
        var picture = new ImageLayer { X = 100, Y = 100, Width = 400, Height = 400, SourceTemplate = "{art_path}" };
        var row = Row(("Name", "Plasma"), ("art_path", "/nowhere/plasma.png"));
        var area = new SKRectI(100, 100, 500, 500);

        using (var shown = Render(Card(picture), row))
            Assert.True(CountPixels(shown, area, c => !IsBlack(c)) > 10000);
        // With ShowPlaceholder off, the missing file leaves the whole area black.
        picture.ShowPlaceholder = false;
        using var hidden = Render(Card(picture), row);
        Assert.Equal(0, CountPixels(hidden, area, c => !IsBlack(c)));
    }

    [Fact]
    public void NineSliceFramesFromBuiltInKeyAndPngFile()
    {
        var frame = new NineSliceFrameLayer { X = 36, Y = 36, Width = 750, Height = 1050, FrameSource = "builtin://rpg_parchment", TintHex = "#D97706" };
        using (var builtIn = Render(Card(frame)))
        {
            // Samples a strip on the frame's left edge, x 36–89 and y 500–519. The tint #D97706
            // (red 217, blue 6) passes red above 150 and blue below 50.
            Assert.True(CountPixels(builtIn, new SKRectI(36, 500, 90, 520), c => c.Red > 150 && c.Blue < 50) > 100);
            // Point (411, 561) is the frame's centre (36 + 750 / 2, 36 + 1050 / 2), which the
            // built-in frame leaves empty.
            Assert.True(IsBlack(builtIn.GetPixel(411, 561)));
        }
        // A matching rule's tint wins over the layer's own.
        frame.Rules.Add(WhenLegendary(new LayerOverrides { TintHex = "#00FF00" }));
        // The same edge strip now has to read green, not the layer's amber tint.
        using (var ruled = Render(Card(frame), Row(("Rarity", "Legendary"))))
            Assert.True(CountPixels(ruled, new SKRectI(36, 500, 90, 520), c => c.Green > 200 && c.Red < 50) > 100);
        // Rules are cleared so that the file-based frame below renders without the green override.
        frame.Rules.Clear();

        // A unique name in the system temp folder, so runs cannot collide over the file.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        using (var source = new SKBitmap(30, 30))
        {
            source.Erase(SKColors.Lime);
            using var data = source.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, data.ToArray());
        }
        frame.FrameSource = path;
        // With the tint cleared, the PNG's own colour shows. Unlike the built-in frame, the file's
        // solid lime reaches the frame's centre pixel exactly.
        frame.TintHex = null;
        using var fromFile = Render(Card(frame));
        Assert.Equal(SKColors.Lime, fromFile.GetPixel(411, 561));
        File.Delete(path);
    }

    [Fact]
    public void TrimWatermarkAndTextProblems()
    {
        // The shape covers the whole 822 x 1122 card.
        var shape = new ShapeBadgeLayer { X = 0, Y = 0, Width = 822, Height = 1122, FillHex = "#202020" };
        // Trimming makes the bitmap 72 px smaller in each dimension: 822 becomes 750 and 1122
        // becomes 1050.
        using (var trimmed = Render(Card(shape), trim: true))
            Assert.Equal((750, 1050), (trimmed.Width, trimmed.Height));

        using var plain = Render(Card(shape));
        using var marked = Render(Card(shape), watermark: "TRIAL");
        var area = new SKRectI(0, 0, 822, 1122);
        // The fill #202020 has red 0x20, so only watermark pixels brighter than 0x30 count. The
        // unmarked render must have none.
        Assert.True(CountPixels(marked, area, c => c.Red > 0x30) > 1000);
        Assert.Equal(0, CountPixels(plain, area, c => c.Red > 0x30));

        // A short name at 40 px in a 700 x 100 box, which fits.
        var fits = new DynamicTextLayer { Name = "Title", X = 50, Y = 50, Width = 700, Height = 100, TextTemplate = "{Name}", FontSize = 40 };
        // MinFontSize 30 limits how far auto-fit may shrink. Thirty repeats of "Deal damage"
        // cannot fit 200 x 60 even at 30 px.
        var overflow = new DynamicTextLayer { Name = "Effect", X = 50, Y = 200, Width = 200, Height = 60, TextTemplate = "{Effect}", FontSize = 40, MinFontSize = 30 };
        using var renderer = new CardRenderer();
        var problems = renderer.FindTextProblems(Card(fits, overflow), Row(("Name", "Bolt"), ("Effect", string.Join(' ', Enumerable.Repeat("Deal damage", 30)))), NoIcons);
        // Only the overflowing layer is reported, identified by its Name.
        var problem = Assert.Single(problems);
        Assert.Equal("Effect", problem.LayerName);
        Assert.True(problem.Overflows);

        // An auto-fit text smaller than the 6 px floor is drawn and measured at its own size.
        var tiny = new DynamicTextLayer { Name = "Fine print", X = 50, Y = 50, Width = 700, Height = 100, TextTemplate = "{Name}", FontSize = 5 };
        // At least one non-black pixel must appear, so text below the floor is not dropped.
        using var small = Render(Card(tiny), Row(("Name", "Bolt")));
        Assert.True(CountPixels(small, new SKRectI(50, 50, 750, 150), c => !IsBlack(c)) > 0);
        // No problem is reported for the tiny text, even though its size is under the floor.
        Assert.Empty(renderer.FindTextProblems(Card(tiny), Row(("Name", "Bolt")), NoIcons));
    }
}
