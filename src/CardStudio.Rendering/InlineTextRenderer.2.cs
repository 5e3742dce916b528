/*
 * Lays out and draws a run of inline tokens (text, line breaks and icons) inside a rectangle on a
 * Skia canvas. Render picks a font size, asks WrapTokens to turn the tokens into measured lines,
 * then draws each word with optional shadow and outline and hands icons to DrawIconInRect.
 * SplitWordsKeepingSpaces and TrimTrailingSpaces support the wrapping step. Icons resolve through
 * the tag registry to an SVG or bitmap file, then a built-in picture, then a lettered rounded
 * rectangle, all loaded through the shared AssetCache.
 */
using CardStudio.Core.Models;
using CardStudio.Core.Text;
using SkiaSharp;

namespace CardStudio.Rendering;

public sealed class InlineTextRenderer
{
    /// <summary>
    /// Width is the horizontal advance an atom takes on a line; the wrapper sums it to decide
    /// breaks and the renderer adds it to move the pen.
    /// </summary>
    private abstract record LayoutAtom(float Width);
    private sealed record WordAtom(string Text, float Width, bool IsSpace) : LayoutAtom(Width);
    private sealed record IconAtom(string Tag, string? Tint, float Size, float Width) : LayoutAtom(Width);
    /// <summary>
    /// TotalWidth excludes trailing spaces, which are trimmed before a line is stored, so alignment
    /// uses only visible content.
    /// </summary>
    private sealed record LineLayout(List<LayoutAtom> Atoms, float TotalWidth);

    private readonly AssetCache _assets;
    public InlineTextRenderer(AssetCache assets) { _assets = assets; }

    public void Render(
        SKCanvas canvas,
        DynamicTextLayer layer,
        SKRect bounds,
        IReadOnlyList<InlineToken> tokens,
        IReadOnlyDictionary<string, IconAsset> iconRegistry,
        SKColor textColor,
        float baseFontSize,
        float opacity)
    {
        // Nothing is drawn when there are no tokens or when either side of the bounds is 4 units
        // or less.
        if (tokens.Count == 0 || bounds.Width <= 4f || bounds.Height <= 4f) return;

        var weight = layer.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
        var slant = layer.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
        using var typeface = SKTypeface.FromFamilyName(layer.FontFamily, weight, SKFontStyleWidth.Normal, slant) ?? SKTypeface.Default;

        // This is the smallest size auto-fit may shrink to: MinFontSize raised to at least 6 but
        // never above baseFontSize. Without AutoFit it equals baseFontSize, so the loop below
        // makes one pass.
        float fontSize = layer.AutoFit ? Math.Min(Math.Max(layer.MinFontSize, 6f), baseFontSize) : baseFontSize;

        List<LineLayout> lines = new();
        SKFont? activeFont = null;
        SKFontMetrics metrics = default;
        float lineHeight = 0f;

        // Tries sizes in 1-unit steps from baseFontSize downward. With base 14 and MinFontSize 10
        // it tests 14, 13, 12, 11, then accepts 10 whether or not it fits, because 10 - 1 falls
        // below the floor.
        for (float tryFontSize = baseFontSize; tryFontSize >= fontSize; tryFontSize -= 1f)
        {
            var testFont = new SKFont(typeface, tryFontSize, 1f, 0f) { Subpixel = true };
            var testMetrics = testFont.Metrics;
            float testLineHeight = (testMetrics.Descent - testMetrics.Ascent) * layer.LineHeightMultiplier;
            
            var wrappedLines = WrapTokens(tokens, testFont, tryFontSize, bounds.Width);
            // Only height is tested; width is already handled by wrapping, and a single word wider
            // than the bounds keeps its own line and is cut by the clip.
            float totalH = wrappedLines.Count * testLineHeight;

            if (totalH <= bounds.Height || !layer.AutoFit || tryFontSize - 1f < fontSize)
            {
                activeFont = testFont;
                metrics = testMetrics;
                lineHeight = testLineHeight;
                lines = wrappedLines;
                break;
            }
            // Rejected trial fonts are disposed here; the accepted one is disposed by the using
            // block below.
            testFont.Dispose();
        }

        if (activeFont == null) return;

        using (activeFont)
        {
            float textBlockHeight = lines.Count * lineHeight;
            // Math.Max(0) pins an overflowing block to the top. With a height of 100 and a block
            // of 60, Middle starts 20 below the top and Bottom starts 40 below.
            float startY = layer.VerticalAlign switch
            {
                VerticalAlign.Bottom => bounds.Top + Math.Max(0f, bounds.Height - textBlockHeight),
                VerticalAlign.Middle => bounds.Top + Math.Max(0f, (bounds.Height - textBlockHeight) / 2f),
                _ => bounds.Top
            };

            // Opacity scales the colour's own alpha, so alpha 200 at opacity 0.5 gives 100.
            byte alpha = (byte)Math.Clamp((int)(textColor.Alpha * opacity), 0, 255);
            var finalTextColor = textColor.WithAlpha(alpha);
            
            using var paint = new SKPaint { Color = finalTextColor, IsAntialias = true };
            SKPaint? shadowPaint = null;
            if (!string.IsNullOrWhiteSpace(layer.ShadowHex))
            {
                var c = AssetCache.ParseColor(layer.ShadowHex, SKColors.Black);
                shadowPaint = new SKPaint { Color = c.WithAlpha((byte)Math.Clamp((int)(c.Alpha * opacity), 0, 255)), IsAntialias = true };
            }

            SKPaint? outlinePaint = null;
            if (!string.IsNullOrWhiteSpace(layer.OutlineHex) && layer.OutlineWidth > 0f)
            {
                var c = AssetCache.ParseColor(layer.OutlineHex, SKColors.Black);
                outlinePaint = new SKPaint { Color = c.WithAlpha((byte)Math.Clamp((int)(c.Alpha * opacity), 0, 255)), Style = SKPaintStyle.Stroke, StrokeWidth = layer.OutlineWidth, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true };
            }

            canvas.Save();
            canvas.ClipRect(bounds, SKClipOperation.Intersect, false);

            for (int lineIdx = 0; lineIdx < lines.Count; lineIdx++)
            {
                var line = lines[lineIdx];
                // Skia's ascent is negative, so subtracting it moves from the top of the line slot
                // down to the text baseline.
                float yPos = startY + (lineIdx * lineHeight) - metrics.Ascent;
                float startX = layer.HorizontalAlign switch
                {
                    HorizontalAlign.Center => bounds.Left + Math.Max(0f, (bounds.Width - line.TotalWidth) / 2f),
                    HorizontalAlign.Right => bounds.Left + Math.Max(0f, bounds.Width - line.TotalWidth),
                    _ => bounds.Left
                };

                float currentX = startX;
                foreach (var atom in line.Atoms)
                {
                    if (atom is WordAtom word)
                    {
                        // The shadow is drawn first, then the stroke, then the fill, so the fill
                        // covers the inner half of the outline stroke.
                        if (shadowPaint != null)
                            canvas.DrawText(word.Text, currentX + layer.ShadowOffsetX, yPos + layer.ShadowOffsetY, SKTextAlign.Left, activeFont, shadowPaint);
                        
                        if (outlinePaint != null)
                            canvas.DrawText(word.Text, currentX, yPos, SKTextAlign.Left, activeFont, outlinePaint);
                        
                        canvas.DrawText(word.Text, currentX, yPos, SKTextAlign.Left, activeFont, paint);
                        currentX += word.Width;
                    }
                    else if (atom is IconAtom icon)
                    {
                        // The icon sits mostly above the baseline. At size 15.4 its top is about
                        // 13.1 above the baseline and it extends about 2.3 below.
                        float iconTop = yPos - (icon.Size * 0.85f);
                        // The 1-unit inset, together with the 3 units added to the icon width in
                        // WrapTokens, leaves a small gap on each side of the icon.
                        var iconRect = new SKRect(currentX + 1f, iconTop, currentX + 1f + icon.Size, iconTop + icon.Size);
                        DrawIconInRect(canvas, icon.Tag, iconRect, icon.Tint, iconRegistry, finalTextColor);
                        currentX += icon.Width;
                    }
                }
            }

            shadowPaint?.Dispose();
            outlinePaint?.Dispose();
            canvas.Restore();
        }
    }

    public void DrawIconInRect(
        SKCanvas canvas,
        string tag,
        SKRect destRect,
        string? tintOverride,
        IReadOnlyDictionary<string, IconAsset> iconRegistry,
        SKColor fallbackTextColor)
    {
        // A tag missing from the registry leaves iconDef null and falls through to the built-in
        // and lettered fallbacks.
        iconRegistry.TryGetValue(tag, out var iconDef);
        // A per-token tint wins over the registry default. An unparsable tint becomes
        // fallbackTextColor.
        string? effectiveTint = tintOverride ?? iconDef?.DefaultTintHex;

        SKColor? tintColor = !string.IsNullOrWhiteSpace(effectiveTint)
            ? AssetCache.ParseColor(effectiveTint, fallbackTextColor)
            : null;

        if (iconDef != null && !string.IsNullOrWhiteSpace(iconDef.FilePath) && System.IO.File.Exists(iconDef.FilePath))
        {
            var extension = System.IO.Path.GetExtension(iconDef.FilePath).ToLowerInvariant();
            if (extension == ".svg")
            {
                var svg = _assets.GetOrLoadSvg(iconDef.FilePath, null);
                if (svg?.Picture != null)
                {
                    DrawPictureInRect(canvas, svg.Picture, destRect, tintColor, fallbackTextColor.Alpha / 255f);
                    return;
                }
            }
            else
            {
                var bitmap = _assets.GetOrLoadBitmap(iconDef.FilePath);
                if (bitmap != null)
                {
                    // The white paint carries the text alpha. SrcIn with the tint keeps the
                    // bitmap's alpha shape but replaces its colour.
                    using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha(fallbackTextColor.Alpha) };
                    if (tintColor.HasValue)
                        paint.ColorFilter = SKColorFilter.CreateBlendMode(tintColor.Value, SKBlendMode.SrcIn);
                    canvas.DrawBitmap(bitmap, destRect, paint);
                    return;
                }
            }
        }

        // Fallback placeholder
        var builtInPic = _assets.GetOrLoadSvg("builtin://icon/" + tag, () => BuiltInIcons.Resolve(tag));
        if (builtInPic?.Picture != null)
        {
            DrawPictureInRect(canvas, builtInPic.Picture, destRect, tintColor, fallbackTextColor.Alpha / 255f);
            return;
        }

        // Ultimate fallback colored rectangle with tag letter
        var fallbackColor = tintColor ?? new SKColor(245, 158, 11, fallbackTextColor.Alpha);
        using (var paint = new SKPaint { Color = fallbackColor, IsAntialias = true })
        {
            canvas.DrawRoundRect(destRect, 4, 4, paint);
            using var font = new SKFont(SKTypeface.Default, MathF.Max(7f, destRect.Width * 0.55f));
            using var textPaint = new SKPaint { Color = SKColors.White.WithAlpha(fallbackTextColor.Alpha), IsAntialias = true };
            // An empty tag shows "?".
            string letter = tag.Length > 0 ? tag.Substring(0, 1).ToUpperInvariant() : "?";
            canvas.DrawText(letter, destRect.MidX, destRect.MidY + font.Size * 0.35f, SKTextAlign.Center, font, textPaint);
        }
    }

    /// <summary>
    /// Maps the picture's cull rectangle onto dest. Width and height are scaled separately, so a
    /// 24×24 picture drawn into a 16×8 rectangle is scaled by 0.667 and 0.333 and distorted.
    /// </summary>
    private static void DrawPictureInRect(SKCanvas canvas, SKPicture picture, SKRect dest, SKColor? tint, float opacity)
    {
        var bounds = picture.CullRect;
        // An empty cull rectangle would make the scale divide by zero, so nothing is drawn.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        canvas.Save();
        canvas.Translate(dest.Left, dest.Top);
        canvas.Scale(dest.Width / bounds.Width, dest.Height / bounds.Height);
        canvas.Translate(-bounds.Left, -bounds.Top);
        
        using var paint = new SKPaint { IsAntialias = true };
        if (tint.HasValue)
        {
            // With a tint, the opacity goes into the tint's alpha. Without one, it goes into the
            // paint alpha, and that step is skipped when the opacity is effectively 1.
            paint.ColorFilter = SKColorFilter.CreateBlendMode(tint.Value.WithAlpha((byte)(255 * opacity)), SKBlendMode.SrcIn);
        }
        else if (opacity < 0.999f)
        {
            paint.Color = SKColors.White.WithAlpha((byte)(255 * opacity));
        }

        canvas.DrawPicture(picture, paint);
        canvas.Restore();
    }

    private static List<LineLayout> WrapTokens(IReadOnlyList<InlineToken> tokens, SKFont font, float fontSize, float maxWidth)
    {
        var atoms = new List<LayoutAtom>();
        // Icon size follows the trial font size, so icons shrink along with the text during
        // auto-fit.
        float iconSize = fontSize * 1.1f;
        float iconWidth = iconSize + 3f;

        foreach (var token in tokens)
        {
            if (token is LineBreakToken)
            {
                // A line break becomes a zero-width "\n" atom so the second pass can handle it in
                // order with the words.
                atoms.Add(new WordAtom("\n", 0f, false));
            }
            else if (token is IconToken iconTok)
            {
                atoms.Add(new IconAtom(iconTok.Tag, iconTok.TintColorOrHex, iconSize, iconWidth));
            }
            else if (token is TextToken txtTok)
            {
                var words = SplitWordsKeepingSpaces(txtTok.Text);
                foreach (var w in words)
                {
                    bool isSpace = string.IsNullOrWhiteSpace(w);
                    float wW = font.MeasureText(w);
                    atoms.Add(new WordAtom(w, wW, isSpace));
                }
            }
        }

        var lines = new List<LineLayout>();
        var currentLineAtoms = new List<LayoutAtom>();
        float currentLineWidth = 0f;

        foreach (var atom in atoms)
        {
            // A forced break closes the current line even when it is empty, so consecutive breaks
            // produce blank lines.
            if (atom is WordAtom wordAtom && wordAtom.Text == "\n")
            {
                TrimTrailingSpaces(currentLineAtoms, ref currentLineWidth);
                lines.Add(new LineLayout(currentLineAtoms, currentLineWidth));
                currentLineAtoms = new List<LayoutAtom>();
                currentLineWidth = 0f;
                continue;
            }

            // An atom that would push the line past maxWidth starts a new line. A space that
            // overflows is dropped instead of carried over. An atom wider than maxWidth on an
            // empty line is still placed there. For example, with maxWidth 100 and a line at 95, a
            // 5-wide space fits (100 is not over the limit) but a following 40-wide word breaks,
            // and the trimmed line keeps width 95.
            if (currentLineAtoms.Count > 0 && currentLineWidth + atom.Width > maxWidth)
            {
                if (!(atom is WordAtom w2 && w2.IsSpace))
                {
                    TrimTrailingSpaces(currentLineAtoms, ref currentLineWidth);
                    lines.Add(new LineLayout(currentLineAtoms, currentLineWidth));
                    currentLineAtoms = new List<LayoutAtom> { atom };
                    currentLineWidth = atom.Width;
                }
            }
            else
            {
                // Leading spaces on a line are skipped so wrapped lines start flush.
                if (currentLineAtoms.Count == 0 && atom is WordAtom w3 && w3.IsSpace)
                {
                    continue;
                }
                currentLineAtoms.Add(atom);
                currentLineWidth += atom.Width;
            }
        }

        // A trailing break adds no extra empty line, but input with no atoms still yields one
        // empty line.
        if (currentLineAtoms.Count > 0 || lines.Count == 0)
        {
            TrimTrailingSpaces(currentLineAtoms, ref currentLineWidth);
            lines.Add(new LineLayout(currentLineAtoms, currentLineWidth));
        }

        return lines;
    }

    /// <summary>
    /// Subtracts each removed space from the running width so TotalWidth stays in step with the
    /// atoms.
    /// </summary>
    private static void TrimTrailingSpaces(List<LayoutAtom> atoms, ref float width)
    {
        while (atoms.Count > 0 && atoms[^1] is WordAtom lastWord && lastWord.IsSpace)
        {
            width -= lastWord.Width;
            atoms.RemoveAt(atoms.Count - 1);
        }
    }

    /// <summary>
    /// Splits text into alternating runs of whitespace and non-whitespace, keeping both, so "ab
    /// cd" yields "ab", "  ", "cd". Empty input yields nothing.
    /// </summary>
    private static IEnumerable<string> SplitWordsKeepingSpaces(string input)
    {
        int lastSplit = 0;
        bool? isCurrentWhite = null;

        for (int i = 0; i < input.Length; i++)
        {
            bool isWs = char.IsWhiteSpace(input[i]);
            if (isCurrentWhite == null)
            {
                isCurrentWhite = isWs;
            }
            else if (isWs != isCurrentWhite)
            {
                yield return input.Substring(lastSplit, i - lastSplit);
                lastSplit = i;
                isCurrentWhite = isWs;
            }
        }

        if (lastSplit < input.Length)
        {
            yield return input.Substring(lastSplit);
        }
    }
}
