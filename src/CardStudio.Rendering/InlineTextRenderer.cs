/*
 * Lays out and draws rich text made of text, icon and line-break tokens inside a rectangle,
 * shrinking the font one point at a time when auto-fit is on. MeasureFit and Render both build a
 * typeface from the layer and call FindLayout, which wraps the tokens with WrapTokens at each
 * candidate size until the lines fit or the minimum size is reached. Render then walks each line's
 * atoms left to right: words get optional shadow and outline passes, and icons go through
 * DrawIconInRect. An icon comes from its registry file (SVG or bitmap, through the shared
 * AssetCache), then from a built-in SVG, then from a lettered badge. The Layout that FindLayout
 * returns owns its SKFont, and the caller disposes it.
 */
using SkiaSharp;
using CardStudio.Core.Models;
using CardStudio.Core.Text;
using Svg.Skia;

namespace CardStudio.Rendering;

/// <summary>
/// Rich text renderer for inline token lists. Icons inside the text are drawn from the SVG or bitmap files of the icon
/// registry, or from built-in icons, inline with the words, and scale with the font size.
/// </summary>
public sealed class InlineTextRenderer
{
    /// <summary>
    /// Shared cache that the constructor receives and that loads icon SVGs and bitmaps by key; it
    /// is never disposed here.
    /// </summary>
    private readonly AssetCache _assets;

    public InlineTextRenderer(AssetCache assets) => _assets = assets;

    public TextFit MeasureFit(DynamicTextLayer layer, SKRect bounds, IReadOnlyList<InlineToken> tokens, float baseFontSize)
    {
        // Empty token lists and bounds of 4 units or less report a fit at the base size without
        // measuring anything.
        if (tokens.Count == 0 || bounds.Width <= 4f || bounds.Height <= 4f) return new TextFit(true, baseFontSize, baseFontSize);
        
        using SKTypeface typeface = CreateTypeface(layer);
        Layout layout = FindLayout(layer, bounds, tokens, baseFontSize, typeface);
        // Only the size and the fit flag are needed, so the font that FindLayout hands over is
        // disposed at once; the null-conditional covers the fallback layout, whose font is null.
        layout.Font?.Dispose();
        return new TextFit(layout.Fits, layout.Size, baseFontSize);
    }

    private static SKTypeface CreateTypeface(DynamicTextLayer layer)
    {
        SKFontStyleWeight weight = layer.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
        SKFontStyleSlant slant = layer.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
        // An unknown family can give null, and the default typeface is used instead.
        return SKTypeface.FromFamilyName(layer.FontFamily, weight, SKFontStyleWidth.Normal, slant) ?? SKTypeface.Default;
    }

    private static Layout FindLayout(DynamicTextLayer layer, SKRect bounds, IReadOnlyList<InlineToken> tokens, float baseFontSize, SKTypeface typeface)
    {
        // Example: with AutoFit on, MinFontSize 4 and base 20, max(4,6)=6 and min(6,20)=6. With
        // base 5 the result is 5, so only one size is tried. With AutoFit off, only the base size
        // is tried.
        float minSize = layer.AutoFit ? Math.Min(Math.Max(layer.MinFontSize, 6f), baseFontSize) : baseFontSize;

        for (float size = baseFontSize; size >= minSize; size -= 1f)
        {
            SKFont font = new(typeface, size, 1f, 0f) { Subpixel = true };
            SKFontMetrics metrics = font.Metrics;
            // Skia's ascent is negative, so Descent minus Ascent is the positive glyph span, which
            // the layer multiplier then stretches.
            float lineHeight = (metrics.Descent - metrics.Ascent) * layer.LineHeightMultiplier;
            List<LineLayout> lines = WrapTokens(tokens, font, size, bounds.Width);
            float totalHeight = lines.Count * lineHeight;
            float maxLineWidth = lines.Count == 0 ? 0f : lines.Max(l => l.TotalWidth);
            // The half-unit vertical slack and one-unit horizontal slack keep float rounding from
            // rejecting a layout that just fits.
            bool fits = totalHeight <= bounds.Height + .5f && maxLineWidth <= bounds.Width + 1f;

            // Returns the first size that fits, the base size when auto-fit is off, or the
            // smallest allowed size with Fits false, which leaves overflowing lines to the clip in
            // Render. Ownership of the font passes to the caller.
            if (fits || !layer.AutoFit || size - 1f < minSize) return new Layout(font, metrics, lineHeight, lines, size, fits);
            
            font.Dispose();
        }

        // minSize never exceeds baseFontSize, so for a finite base size the loop returns from
        // inside. This fallback carries a null Font, which both callers check for.
        return new Layout(null!, default(SKFontMetrics), 0f, new List<LineLayout>(), baseFontSize, true);
    }

    public void Render(SKCanvas canvas, DynamicTextLayer layer, SKRect bounds, IReadOnlyList<InlineToken> tokens, IReadOnlyDictionary<string, IconAsset> iconRegistry, SKColor textColor, float baseFontSize, float opacity)
    {
        if (tokens.Count == 0 || bounds.Width <= 4f || bounds.Height <= 4f) return;

        using SKTypeface typeface = CreateTypeface(layer);
        Layout layout = FindLayout(layer, bounds, tokens, baseFontSize, typeface);
        SKFont font = layout.Font;
        if (font == null) return; 

        using (font)
        {
            float totalHeight = layout.Lines.Count * layout.LineHeight;
            // The offset is clamped at zero, so text taller than the bounds starts at the top and
            // is cut at the bottom. Example: height 100, text 60, Middle gives Top + 20.
            float y = layer.VerticalAlign switch
            {
                VerticalAlign.Middle => bounds.Top + Math.Max(0, (bounds.Height - totalHeight) / 2f),
                VerticalAlign.Bottom => bounds.Top + Math.Max(0, bounds.Height - totalHeight),
                _ => bounds.Top
            };

            // Opacity scales the alpha, and the clamp keeps out-of-range opacity within a byte.
            // Example: alpha 200 at opacity 0.5 gives 100.
            SKColor resolvedTextColor = textColor.WithAlpha((byte)Math.Clamp((int)(textColor.Alpha * opacity), 0, 255));
            using var textPaint = new SKPaint { Color = resolvedTextColor, IsAntialias = true };
            SKPaint? shadowPaint = null;
            if (!string.IsNullOrWhiteSpace(layer.ShadowHex))
            {
                SKColor shadow = AssetCache.ParseColor(layer.ShadowHex, SKColors.Black);
                shadowPaint = new SKPaint { Color = shadow.WithAlpha((byte)Math.Clamp((int)(shadow.Alpha * opacity), 0, 255)), IsAntialias = true };
            }
            SKPaint? outlinePaint = null;
            if (!string.IsNullOrWhiteSpace(layer.OutlineHex) && layer.OutlineWidth > 0f)
            {
                SKColor outline = AssetCache.ParseColor(layer.OutlineHex, SKColors.Black);
                outlinePaint = new SKPaint { Color = outline.WithAlpha((byte)Math.Clamp((int)(outline.Alpha * opacity), 0, 255)), Style = SKPaintStyle.Stroke, StrokeWidth = layer.OutlineWidth, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
            }

            // The clip is saved here and restored after all lines, so it does not affect later
            // drawing on the canvas.
            canvas.Save();
            canvas.ClipRect(bounds, SKClipOperation.Intersect, antialias: false);

            for (int i = 0; i < layout.Lines.Count; i++)
            {
                LineLayout line = layout.Lines[i];
                float baseline = y + i * layout.LineHeight - layout.Metrics.Ascent;
                float x = layer.HorizontalAlign switch
                {
                    HorizontalAlign.Center => bounds.Left + Math.Max(0, (bounds.Width - line.TotalWidth) / 2f),
                    HorizontalAlign.Right => bounds.Left + Math.Max(0, bounds.Width - line.TotalWidth),
                    _ => bounds.Left
                };

                foreach (LayoutAtom atom in line.Atoms)
                {
                    if (atom is WordAtom word)
                    {
                        // Shadow first, then stroke, then fill, so the fill covers the inner half
                        // of the outline and both cover the shadow.
                        if (shadowPaint != null) canvas.DrawText(word.Text, x + layer.ShadowOffsetX, baseline + layer.ShadowOffsetY, SKTextAlign.Left, font, shadowPaint);
                        if (outlinePaint != null) canvas.DrawText(word.Text, x, baseline, SKTextAlign.Left, font, outlinePaint);
                        canvas.DrawText(word.Text, x, baseline, SKTextAlign.Left, font, textPaint);
                        // Space atoms are drawn as blank text too, and their measured width moves
                        // x on.
                        x += word.Width;
                        continue;
                    }
                    if (atom is IconAtom icon)
                    {
                        // The icon's top sits 85% of its size above the baseline, so 15% hangs
                        // below it like a descender. The 1-unit inset plus the 3 extra units in
                        // Width leave gaps of 1 before and 2 after.
                        float iconTop = baseline - icon.Size * 0.85f;
                        var iconRect = new SKRect(x + 1f, iconTop, x + 1f + icon.Size, iconTop + icon.Size);
                        DrawIconInRect(canvas, icon.Tag, iconRect, icon.Tint, iconRegistry, resolvedTextColor);
                        x += icon.Width;
                    }
                }
            }
            
            // These paints are created conditionally, so they are disposed by hand; textPaint has
            // its own using.
            shadowPaint?.Dispose();
            outlinePaint?.Dispose();
            canvas.Restore();
        }
    }

    /// <summary>
    /// The tint override wins over the asset's default tint. A tint that fails to parse falls back
    /// to the text color, and the text alpha sets how opaque every icon path is.
    /// </summary>
    public void DrawIconInRect(SKCanvas canvas, string tag, SKRect destRect, string? tintOverride, IReadOnlyDictionary<string, IconAsset> iconRegistry, SKColor fallbackTextColor)
    {
        iconRegistry.TryGetValue(tag, out IconAsset? asset);
        string? tintHex = tintOverride ?? asset?.DefaultTintHex;
        SKColor? tint = string.IsNullOrWhiteSpace(tintHex) ? null : AssetCache.ParseColor(tintHex, fallbackTextColor);

        if (asset != null && !string.IsNullOrWhiteSpace(asset.FilePath) && File.Exists(asset.FilePath))
        {
            // The extension check ignores case. An SVG that fails to load falls through to the
            // built-in lookup below.
            if (Path.GetExtension(asset.FilePath).ToLowerInvariant() == ".svg")
            {
                SKSvg? svg = _assets.GetOrLoadSvg(asset.FilePath, null);
                if (svg?.Picture != null) { DrawPictureInRect(canvas, svg.Picture, destRect, tint, fallbackTextColor.Alpha / 255f); return; }
            }
            else
            {
                SKBitmap? bmp = _assets.GetOrLoadBitmap(asset.FilePath);
                if (bmp != null)
                {
                    // The paint's alpha is the text alpha, so the bitmap fades together with the text.
                    using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha(fallbackTextColor.Alpha) };
                    // SrcIn keeps the bitmap's alpha shape and replaces its colors with the tint.
                    if (tint != null) paint.ColorFilter = SKColorFilter.CreateBlendMode(tint.Value, SKBlendMode.SrcIn);
                    canvas.DrawBitmap(bmp, destRect, paint);
                    return;
                }
            }
        }

        // The builtin prefix keeps this cache key apart from file paths; BuiltInIcons.Resolve(tag)
        // is passed in as the loader.
        SKSvg? builtin = _assets.GetOrLoadSvg("builtin://icon/" + tag, () => BuiltInIcons.Resolve(tag));
        if (builtin?.Picture != null)
        {
            DrawPictureInRect(canvas, builtin.Picture, destRect, tint, fallbackTextColor.Alpha / 255f);
            return;
        }

        // Last resort: a rounded badge in the tint, or an amber color at the text alpha, with the
        // tag's first letter uppercased, or "?" for an empty tag.
        SKColor fallback = tint ?? new SKColor(245, 158, 11, fallbackTextColor.Alpha);
        using var badgePaint = new SKPaint { Color = fallback, IsAntialias = true };
        canvas.DrawRoundRect(destRect, 4, 4, badgePaint);
        // Example: a 22-wide rect gives a 12.1 font; small rects get at least 7.
        using var letterFont = new SKFont(SKTypeface.Default, Math.Max(7f, destRect.Width * 0.55f));
        using var letterPaint = new SKPaint { Color = SKColors.White.WithAlpha(fallbackTextColor.Alpha), IsAntialias = true };
        string letter = tag.Length > 0 ? tag.Substring(0, 1).ToUpperInvariant() : "?";
        // Shifting the baseline 35% of the font size below the middle roughly centers the capital
        // letter vertically.
        canvas.DrawText(letter, destRect.MidX, destRect.MidY + letterFont.Size * 0.35f, SKTextAlign.Center, letterFont, letterPaint);
    }

    private static void DrawPictureInRect(SKCanvas canvas, SKPicture picture, SKRect dest, SKColor? tint, float opacity)
    {
        SKRect cull = picture.CullRect;
        // A picture with an empty cull rect cannot be scaled, so nothing is drawn.
        if (cull.Width <= 0 || cull.Height <= 0) return;
        
        canvas.Save();
        // These steps map the cull rect onto dest, stretching each axis on its own. Example: a
        // 24x24 cull drawn into 16x16 scales by 0.667.
        canvas.Translate(dest.Left, dest.Top);
        canvas.Scale(dest.Width / cull.Width, dest.Height / cull.Height);
        canvas.Translate(-cull.Left, -cull.Top);
        
        using var paint = new SKPaint { IsAntialias = true };
        // With a tint, SrcIn recolors the picture and carries the opacity in the tint's alpha.
        // Without one, a translucent white paint fades the picture when it is not fully opaque.
        if (tint != null) paint.ColorFilter = SKColorFilter.CreateBlendMode(tint.Value.WithAlpha((byte)(255 * opacity)), SKBlendMode.SrcIn);
        else if (opacity < 0.999f) paint.Color = SKColors.White.WithAlpha((byte)(255 * opacity));
        
        canvas.DrawPicture(picture, paint);
        canvas.Restore();
    }

    private abstract record LayoutAtom(float Width);
    /// <summary>
    /// IsSpace marks whitespace runs that wrapping may drop at line edges; the Text "\n" marks a
    /// forced break.
    /// </summary>
    private sealed record WordAtom(string Text, float Width, bool IsSpace) : LayoutAtom(Width);
    private sealed record IconAtom(string Tag, string? Tint, float Size, float Width) : LayoutAtom(Width);
    private sealed record LineLayout(List<LayoutAtom> Atoms, float TotalWidth);

    /// <summary>
    /// FontSize is the size the layout chose, and BaseFontSize is the size that was requested.
    /// </summary>
    public readonly record struct TextFit(bool Fits, float FontSize, float BaseFontSize);
    private readonly record struct Layout(SKFont Font, SKFontMetrics Metrics, float LineHeight, List<LineLayout> Lines, float Size, bool Fits);

    /// <summary>
    /// Works in two passes: tokens are flattened into measured atoms, then the atoms are packed
    /// greedily into lines no wider than maxWidth.
    /// </summary>
    private static List<LineLayout> WrapTokens(IReadOnlyList<InlineToken> tokens, SKFont font, float fontSize, float maxWidth)
    {
        var flat = new List<LayoutAtom>();
        // Icons are 10% larger than the font and take 3 extra units of advance for padding.
        float iconSize = fontSize * 1.10f;

        foreach (InlineToken token in tokens)
        {
            switch (token)
            {
                case LineBreakToken:
                    // A TextToken whose whitespace run is exactly "\n" makes an atom with the same
                    // text and also forces a break in the second pass.
                    flat.Add(new WordAtom("\n", 0f, false));
                    break;
                case IconToken icon:
                    flat.Add(new IconAtom(icon.Tag, icon.TintColorOrHex, iconSize, iconSize + 3f));
                    break;
                case TextToken text:
                    foreach (string w in SplitWordsKeepingSpaces(text.Text))
                    {
                        bool isSpace = string.IsNullOrWhiteSpace(w);
                        float width = font.MeasureText(w);
                        flat.Add(new WordAtom(w, width, isSpace));
                    }
                    break;
            }
        }

        var lines = new List<LineLayout>();
        var currentLine = new List<LayoutAtom>();
        float currentWidth = 0f;

        foreach (LayoutAtom atom in flat)
        {
            if (atom is WordAtom lineBreak && lineBreak.Text == "\n")
            {
                TrimTrailingSpaces(currentLine, ref currentWidth);
                lines.Add(new LineLayout(currentLine, currentWidth));
                currentLine = new List<LayoutAtom>();
                currentWidth = 0f;
                continue;
            }
            // On overflow, a non-space atom starts a new line, and an overflowing space is
            // dropped. The line-count guard lets an atom wider than maxWidth sit alone on a line;
            // FindLayout then sees the width overflow.
            if (currentLine.Count > 0 && currentWidth + atom.Width > maxWidth)
            {
                if (atom is not WordAtom ws || !ws.IsSpace)
                {
                    TrimTrailingSpaces(currentLine, ref currentWidth);
                    lines.Add(new LineLayout(currentLine, currentWidth));
                    currentLine = new List<LayoutAtom> { atom };
                    currentWidth = atom.Width;
                }
            }
            else
            {
                // Spaces are skipped at the start of a line, so wrapped lines never begin with a
                // gap.
                if (currentLine.Count == 0 && atom is WordAtom ws && ws.IsSpace) continue;
                currentLine.Add(atom);
                currentWidth += atom.Width;
            }
        }

        // Flushes the last line. An input with no lines still gets one empty line, while a
        // trailing break adds no extra empty line.
        if (currentLine.Count > 0 || lines.Count == 0)
        {
            TrimTrailingSpaces(currentLine, ref currentWidth);
            lines.Add(new LineLayout(currentLine, currentWidth));
        }
        return lines;
    }

    private static void TrimTrailingSpaces(List<LayoutAtom> atoms, ref float width)
    {
        // Drops trailing space atoms and subtracts their widths, so alignment uses only the
        // visible width.
        while (atoms.Count > 0 && atoms[^1] is WordAtom w && w.IsSpace)
        {
            width -= w.Width;
            atoms.RemoveAt(atoms.Count - 1);
        }
    }

    /// <summary>
    /// Splits into alternating runs of whitespace and non-whitespace. Example: "ab  c" gives "ab",
    /// "  ", "c". An empty string yields nothing.
    /// </summary>
    private static IEnumerable<string> SplitWordsKeepingSpaces(string input)
    {
        int start = 0;
        bool currentIsWhitespace = false;
        for (int i = 0; i < input.Length; i++)
        {
            bool isWs = char.IsWhiteSpace(input[i]);
            // The first character only sets the run type, because a run boundary is detected only
            // when the type changes.
            if (i == 0) { currentIsWhitespace = isWs; continue; }
            if (isWs != currentIsWhitespace)
            {
                yield return input.Substring(start, i - start);
                start = i;
                currentIsWhitespace = isWs;
            }
        }
        if (start < input.Length) yield return input.Substring(start);
    }
}
