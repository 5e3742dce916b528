/*
 * Draws one card from a blueprint and a dataset row, either into a new bitmap or onto a canvas the
 * caller supplies. RenderBitmap sizes the bitmap and, when trimming, shifts the canvas, then hands
 * off to RenderToCanvas. RenderToCanvas fills the background, walks the layers by ZIndex, resolves
 * each layer's rule overrides, applies rotation and dispatches on the layer's runtime type to a
 * dedicated renderer. The selection outline, watermark and print guides are drawn last. One
 * AssetCache is shared with the inline text renderer and is disposed with this class.
 */
using System.Buffers;
using System.Collections.Concurrent;
using CardStudio.Core.Evaluation;
using CardStudio.Core.Models;
using CardStudio.Core.Text;
using SkiaSharp;
using Svg.Skia;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using ZXing.SkiaSharp.Rendering;

namespace CardStudio.Rendering;

/// <summary>
/// Renders a CardBlueprint + a resolved DatasetRow into an SKBitmap at the
/// blueprint's physical pixel resolution.
///
/// Render order per layer:
///   1. Compute effective style overrides via RuleEvaluator
///   2. Apply opacity, rotation transforms
///   3. Dispatch to appropriate layer renderer
///   4. Composite to card canvas
/// </summary>
public sealed class CardRenderer : IDisposable
{
    /// <summary>
    /// Built in the constructor around the same cache as _assets, so text icons and layer images
    /// share loaded assets.
    /// </summary>
    private readonly InlineTextRenderer _textRenderer;
    private readonly AssetCache _assets = new();

    public CardRenderer()
    {
        _textRenderer = new InlineTextRenderer(_assets);
    }

    /// <summary>
    /// Exposes the cache this renderer owns; it stays valid only until Dispose is called.
    /// </summary>
    public AssetCache Assets => _assets;

    public SKBitmap RenderBitmap(
        Blueprint blueprint,
        DatasetRow row,
        IReadOnlyDictionary<string, IconAsset> iconRegistry,
        bool includePrintGuides = false,
        bool trimToCutSize = false,
        string? watermarkText = null,
        string? selectedLayerId = null)
    {
        // Cut size drops the bleed margin, so a trimmed bitmap is smaller than the blueprint's
        // full bleed area.
        var width = trimToCutSize ? blueprint.CutWidthPx : blueprint.BleedWidthPx;
        var height = trimToCutSize ? blueprint.CutHeightPx : blueprint.BleedHeightPx;

        // The bitmap is returned undisposed and belongs to the caller; only the canvas is disposed
        // here.
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);

        if (trimToCutSize)
        {
            // Layers are positioned in bleed coordinates, so the canvas is shifted by half the
            // margin on each axis to bring the centred cut area to the origin. Example: bleed
            // width 825 and cut width 750 give an offset of 37.5.
            var offset = (blueprint.BleedWidthPx - blueprint.CutWidthPx) / 2f;
            var offsetY = (blueprint.BleedHeightPx - blueprint.CutHeightPx) / 2f;
            canvas.Translate(-offset, -offsetY);
        }

        RenderToCanvas(canvas, blueprint, row, iconRegistry, includePrintGuides, watermarkText, selectedLayerId);
        return bitmap;
    }

    public void RenderToCanvas(
        SKCanvas canvas,
        Blueprint blueprint,
        DatasetRow row,
        IReadOnlyDictionary<string, IconAsset> iconRegistry,
        bool includePrintGuides = false,
        string? watermarkText = null,
        string? selectedLayerId = null)
    {
        // The background always covers the full bleed rectangle, even when the caller's canvas is
        // trimmed.
        var bgColor = AssetCache.ParseColor(blueprint.BackgroundHex, new SKColor(15, 23, 42));
        using (var bgPaint = new SKPaint { Color = bgColor })
            canvas.DrawRect(0, 0, blueprint.BleedWidthPx, blueprint.BleedHeightPx, bgPaint);

        // OrderBy is a stable sort, so layers with equal ZIndex keep their list order and later
        // ones paint over earlier ones.
        var sorted = blueprint.Layers.OrderBy(l => l.ZIndex).ToList();

        foreach (var layer in sorted)
        {
            // Rule overrides take priority over the layer's own properties for visibility,
            // opacity, colours, font size, tint and source.
            var overrides = RuleEvaluator.ResolveOverrides(layer, row);
            var visible = overrides.Visible ?? layer.Visible;
            if (!visible) continue;

            // Opacity is clamped to 0..1; anything at or below 0.001 is treated as invisible and
            // skipped.
            var opacity = Math.Clamp(overrides.Opacity ?? layer.Opacity, 0f, 1f);
            if (opacity <= 0.001f) continue;

            var bounds = new SKRect(layer.X, layer.Y, layer.X + layer.Width, layer.Y + layer.Height);

            // Each layer gets its own Save/Restore pair, so rotation and any clips from a renderer
            // never leak into the next layer.
            canvas.Save();
            if (Math.Abs(layer.RotationDegrees) > 0.01f)
                canvas.RotateDegrees(layer.RotationDegrees, bounds.MidX, bounds.MidY);

            // Layer types not matched by any case draw nothing.
            switch (layer)
            {
                case ImageLayer img:
                    RenderImageLayer(canvas, img, bounds, row, overrides, opacity);
                    break;
                case NineSliceFrameLayer frame:
                    RenderNineSliceFrame(canvas, frame, bounds, overrides, opacity);
                    break;
                case ShapeBadgeLayer shape:
                    RenderShapeLayer(canvas, shape, bounds, overrides, opacity);
                    break;
                case DynamicTextLayer text:
                    // Text is tokenised against the row on every render, and colour and size
                    // overrides are resolved here rather than inside the text renderer.
                    var tokens = InlineTextParser.Parse(text.TextTemplate, row);
                    var color = AssetCache.ParseColor(overrides.TextColorHex ?? text.TextColorHex, SKColors.White);
                    var fontSize = overrides.FontSize ?? text.FontSize;
                    _textRenderer.Render(canvas, text, bounds, tokens, iconRegistry, color, fontSize, opacity);
                    break;
                case BarcodeQrLayer barcode:
                    RenderBarcodeLayer(canvas, barcode, bounds, row, opacity);
                    break;
                case PipRepeaterLayer pips:
                    RenderPipRepeaterLayer(canvas, pips, bounds, row, overrides, iconRegistry, opacity);
                    break;
            }

            // The selection outline is editor feedback and is only drawn for the layer whose Id
            // matches.
            if (selectedLayerId is not null && layer.Id == selectedLayerId)
            {
                using var outline = new SKPaint
                {
                    Color = new SKColor(56, 189, 248, 230),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 3f,
                    IsAntialias = true
                };
                canvas.DrawRect(bounds, outline);

                var handleSize = 16f;
                // A 16 px square handle that pokes 2 px beyond the bottom-right corner of the
                // bounds.
                var handle = new SKRect(
                    bounds.Right - handleSize + 2,
                    bounds.Bottom - handleSize + 2,
                    bounds.Right + 2,
                    bounds.Bottom + 2);
                using var hPaint = new SKPaint { Color = new SKColor(56, 189, 248), IsAntialias = true };
                canvas.DrawRect(handle, hPaint);
            }

            canvas.Restore();
        }

        // Watermark and guides are drawn after the layer loop, outside every per-layer Save, so
        // they are never rotated and sit above all layers, with the guides on top.
        if (!string.IsNullOrWhiteSpace(watermarkText))
            DrawWatermark(canvas, blueprint, watermarkText);

        if (includePrintGuides)
            DrawPrintGuides(canvas, blueprint);
    }

    // -------- layer renderers --------

    private void RenderImageLayer(SKCanvas canvas, ImageLayer layer, SKRect bounds, DatasetRow row, LayerOverrides overrides, float opacity)
    {
        // A rule's source override replaces the template entirely; otherwise row variables are
        // interpolated into the template.
        var source = overrides.SourceOverride ?? InlineTextParser.InterpolateVariables(layer.SourceTemplate, row);
        // Only a path that exists on the local file system counts as a file.
        var hasFile = !string.IsNullOrWhiteSpace(source) && File.Exists(source);
        if (!hasFile && !layer.ShowPlaceholder) return;

        // The clip set below is released by the Restore on both exit paths.
        canvas.Save();
        switch (layer.MaskShape)
        {
            case ImageMaskShape.Ellipse:
                using (var path = CreateShapePath(ShapeKind.Ellipse, bounds, 0)) canvas.ClipPath(path, SKClipOperation.Intersect, true);
                break;
            case ImageMaskShape.Hexagon:
                using (var path = CreateShapePath(ShapeKind.Hexagon, bounds, 0)) canvas.ClipPath(path, SKClipOperation.Intersect, true);
                break;
            // A rounded mask with zero radius falls through to the plain rectangle clip.
            case ImageMaskShape.RoundedRect when layer.CornerRadius > 0f:
                using (var path = new SKPath())
                {
                    path.AddRoundRect(bounds, layer.CornerRadius, layer.CornerRadius);
                    canvas.ClipPath(path, SKClipOperation.Intersect, true);
                }
                break;
            default:
                canvas.ClipRect(bounds);
                break;
        }

        if (!hasFile)
        {
            var name = row?.GetValue("Name", "");
            // The placeholder label comes from the row's Name value, then the row Id, then the
            // layer name; a null row is tolerated.
            var label = string.IsNullOrEmpty(name) ? row?.Id ?? layer.Name : name;
            PlaceholderArt.Draw(canvas, bounds, label, opacity);
            canvas.Restore();
            return;
        }

        var tint = overrides.TintHex ?? layer.TintHex;

        // The paint's alpha carries the layer opacity into the bitmap or picture draw.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White.WithAlpha((byte)(255 * opacity))
        };
        if (!string.IsNullOrWhiteSpace(tint))
            paint.ColorFilter = SKColorFilter.CreateBlendMode(AssetCache.ParseColor(tint, SKColors.White), SKBlendMode.Modulate);

        var ext = Path.GetExtension(source).ToLowerInvariant();
        // File type is chosen by extension only; every non-.svg file goes through the bitmap
        // loader.
        if (ext == ".svg")
        {
            var svg = _assets.GetOrLoadSvg(source, null);
            if (svg?.Picture is not null)
            {
                var cull = svg.Picture.CullRect;
                var fit = ComputeFitRect(cull.Width, cull.Height, bounds, layer.FitMode);
                canvas.Translate(fit.Left, fit.Top);
                // Scales the picture's cull size to the fitted rectangle after moving the origin
                // to its top-left corner.
                canvas.Scale(fit.Width / cull.Width, fit.Height / cull.Height);
                canvas.DrawPicture(svg.Picture, paint);
            }
        }
        else
        {
            var bmp = _assets.GetOrLoadBitmap(source);
            if (bmp is not null)
            {
                var fit = ComputeFitRect(bmp.Width, bmp.Height, bounds, layer.FitMode);
                canvas.DrawBitmap(bmp, fit, paint);
            }
        }
        canvas.Restore();
    }

    private void RenderNineSliceFrame(SKCanvas canvas, NineSliceFrameLayer layer, SKRect bounds, LayerOverrides overrides, float opacity)
    {
        var source = overrides.SourceOverride ?? layer.FrameSource;
        var tint = overrides.TintHex ?? layer.TintHex;
        var tintColor = string.IsNullOrWhiteSpace(tint) ? (SKColor?)null : AssetCache.ParseColor(tint, SKColors.White);

        // Try SVG first (ideal for scalable frames) — but use bounds to stretch
        var svg = _assets.GetOrLoadSvg(source, () => BuiltInFrames.Resolve(source));
        if (svg?.Picture is not null)
        {
            // Stretch SVG to fit layer bounds exactly. Non-uniform scale is fine
            // for frames.
            var cull = svg.Picture.CullRect;
            // A zero-sized picture would cause division by zero in the scale below, so it is
            // skipped.
            if (cull.Width <= 0 || cull.Height <= 0) return;

            canvas.Save();
            canvas.Translate(bounds.Left, bounds.Top);
            canvas.Scale(bounds.Width / cull.Width, bounds.Height / cull.Height);
            // The final translate moves the picture's own cull origin onto the bounds' top-left,
            // so pictures whose content does not start at zero still line up.
            canvas.Translate(-cull.Left, -cull.Top);

            using var paint = new SKPaint { IsAntialias = true };
            if (tintColor is not null)
                paint.ColorFilter = SKColorFilter.CreateBlendMode(tintColor.Value.WithAlpha((byte)(255 * opacity)), SKBlendMode.SrcIn);
            else if (opacity < 0.999f)
                paint.Color = SKColors.White.WithAlpha((byte)(255 * opacity));
            canvas.DrawPicture(svg.Picture, paint);
            canvas.Restore();
            return;
        }

        // Fall back to Skia nine-slice for raster image frames
        var bitmap = _assets.GetOrLoadBitmap(source);
        if (bitmap is not null)
        {
            // The slice rectangle marks the stretchable centre: left and top are clamped to
            // 1..half the size, right and bottom to half the size..size minus 1. Example: a 100 px
            // wide frame with SliceLeft 30 and SliceRight 30 gives left 30 and right 70; SliceLeft
            // 0 becomes 1.
            var slices = new SKRectI(
                (int)Math.Clamp(layer.SliceLeft, 1, bitmap.Width / 2f),
                (int)Math.Clamp(layer.SliceTop, 1, bitmap.Height / 2f),
                (int)Math.Clamp(bitmap.Width - layer.SliceRight, bitmap.Width / 2f, bitmap.Width - 1),
                (int)Math.Clamp(bitmap.Height - layer.SliceBottom, bitmap.Height / 2f, bitmap.Height - 1));

            using var paint = new SKPaint
            {
                IsAntialias = true,
                Color = SKColors.White.WithAlpha((byte)(255 * opacity))
            };
            if (tintColor is not null)
                paint.ColorFilter = SKColorFilter.CreateBlendMode(tintColor.Value, SKBlendMode.Modulate);

            using var skImage = SKImage.FromBitmap(bitmap);
            // Corners stay unscaled, edges stretch along one axis and the centre stretches both
            // ways to fill the bounds.
            canvas.DrawImageNinePatch(skImage, slices, bounds, SKFilterMode.Linear, paint);
        }
    }

    private static void RenderShapeLayer(SKCanvas canvas, ShapeBadgeLayer layer, SKRect bounds, LayerOverrides overrides, float opacity)
    {
        var fill = AssetCache.ParseColor(overrides.FillHex ?? layer.FillHex, new SKColor(30, 41, 59));
        // Opacity scales the colour's own alpha rather than replacing it. Example: alpha 200 at
        // opacity 0.5 becomes 100.
        fill = fill.WithAlpha((byte)(fill.Alpha * opacity));
        using var paint = new SKPaint { Color = fill, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var path = CreateShapePath(layer.Shape, bounds, layer.CornerRadius);

        // Fill and stroke share one path, and a Skia stroke is centred on that outline, so half
        // its width falls outside the bounds.
        canvas.DrawPath(path, paint);

        var stroke = overrides.StrokeHex ?? layer.StrokeHex;
        if (!string.IsNullOrWhiteSpace(stroke) && layer.StrokeWidth > 0f)
        {
            var strokeColor = AssetCache.ParseColor(stroke, SKColors.White);
            strokeColor = strokeColor.WithAlpha((byte)(strokeColor.Alpha * opacity));
            using var strokePaint = new SKPaint
            {
                Color = strokeColor,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = layer.StrokeWidth,
                IsAntialias = true
            };
            canvas.DrawPath(path, strokePaint);
        }
    }

    private static void RenderBarcodeLayer(SKCanvas canvas, BarcodeQrLayer layer, SKRect bounds, DatasetRow row, float opacity)
    {
        var value = InlineTextParser.InterpolateVariables(layer.ValueTemplate, row);
        // An empty interpolated value draws nothing rather than encoding an empty code, and so does
        // a value with characters beyond ASCII in a Code 128 barcode, which cannot encode them.
        if (string.IsNullOrWhiteSpace(value) || (!layer.IsQrCode && !System.Text.Ascii.IsValid(value))) return;

        // The bitmap is generated at least 64 px on each side and then stretched into the bounds.
        // Example: 40x30 bounds produce a 64x64 bitmap that is scaled down.
        var writer = new BarcodeWriter<SKBitmap>
        {
            Format = layer.IsQrCode ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128,
            Options = new EncodingOptions
            {
                Width = Math.Max(64, (int)bounds.Width),
                Height = Math.Max(64, (int)bounds.Height),
                Margin = 1
            },
            Renderer = new SKBitmapRenderer
            {
                Foreground = AssetCache.ParseColor(layer.ForegroundHex, SKColors.Black),
                Background = AssetCache.ParseColor(layer.BackgroundHex, SKColors.White)
            }
        };

        using var bmp = writer.Write(value);
        using var paint = new SKPaint
        {
            IsAntialias = false,
            Color = SKColors.White.WithAlpha((byte)(255 * opacity))
        };
        // Drawn without antialiasing, and with the paint alpha applying the layer opacity.
        canvas.DrawBitmap(bmp, bounds, paint);
    }

    private void RenderPipRepeaterLayer(
        SKCanvas canvas,
        PipRepeaterLayer layer,
        SKRect bounds,
        DatasetRow row,
        LayerOverrides overrides,
        IReadOnlyDictionary<string, IconAsset> iconRegistry,
        float opacity)
    {
        var countStr = InlineTextParser.InterpolateVariables(layer.CountTemplate, row).Trim();
        // A non-numeric, zero or negative count draws no pips.
        if (!int.TryParse(countStr, out var count) || count <= 0) return;

        // The upper bound is MaxPips but never less than 1. Example: count 12 with MaxPips 10
        // draws 10; with MaxPips 0 it draws 1.
        count = Math.Clamp(count, 0, Math.Max(1, layer.MaxPips));
        var tint = overrides.TintHex ?? layer.TintHex;
        var color = SKColors.White.WithAlpha((byte)(255 * opacity));

        // Pips are never smaller than 8 px.
        var pipSize = Math.Max(8f, layer.PipSize);

        if (layer.LayoutMode == PipLayoutMode.Arc)
        {
            // Lay pips along an arc centred above the bottom-middle of the
            // bounds, at a radius derived from the bounds size.
            var cx = bounds.MidX;
            var cy = bounds.Bottom;
            // Example: 200x100 bounds give min(200, 200) * 0.42 = 84.
            var radius = Math.Min(bounds.Width, bounds.Height * 2) * 0.42f;
            // Angular spread: cap at ~140° so pips don't overlap the card corners
            var arcDegrees = Math.Min(140f, count * 22f);
            var startAngle = -90f - arcDegrees / 2f;
            var step = count > 1 ? arcDegrees / (count - 1) : 0f;

            for (var i = 0; i < count; i++)
            {
                var angle = (startAngle + i * step) * Math.PI / 180.0;
                // Subtracting half the pip size centres each pip on its point on the arc.
                var px = cx + (float)(radius * Math.Cos(angle)) - pipSize / 2f;
                var py = cy + (float)(radius * Math.Sin(angle)) - pipSize / 2f;
                var pipBounds = new SKRect(px, py, px + pipSize, py + pipSize);
                _textRenderer.DrawIconInRect(canvas, layer.IconTag, pipBounds, tint, iconRegistry, color);
            }
            return;
        }

        // The row is centred in the bounds. Example: 3 pips of 20 px with spacing 4 are 68 px
        // wide, so the row starts 34 px left of MidX.
        var totalWidth = count * pipSize + Math.Max(0, count - 1) * layer.PipSpacing;
        var startX = bounds.MidX - totalWidth / 2f;
        var startY = bounds.MidY - pipSize / 2f;

        for (var i = 0; i < count; i++)
        {
            var pipBounds = new SKRect(
                startX + i * (pipSize + layer.PipSpacing),
                startY,
                startX + i * (pipSize + layer.PipSpacing) + pipSize,
                startY + pipSize);
            _textRenderer.DrawIconInRect(canvas, layer.IconTag, pipBounds, tint, iconRegistry, color);
        }
    }

    private static void DrawPrintGuides(SKCanvas canvas, Blueprint bp)
    {
        // Both guide rectangles are centred in the bleed area, in the same bleed coordinates as
        // the layers, so the trim translate in RenderBitmap shifts them as well.
        var cutOffsetX = (bp.BleedWidthPx - bp.CutWidthPx) / 2f;
        var cutOffsetY = (bp.BleedHeightPx - bp.CutHeightPx) / 2f;
        var cutRect = new SKRect(cutOffsetX, cutOffsetY, cutOffsetX + bp.CutWidthPx, cutOffsetY + bp.CutHeightPx);

        var safeOffsetX = (bp.BleedWidthPx - bp.SafeWidthPx) / 2f;
        var safeOffsetY = (bp.BleedHeightPx - bp.SafeHeightPx) / 2f;
        var safeRect = new SKRect(safeOffsetX, safeOffsetY, safeOffsetX + bp.SafeWidthPx, safeOffsetY + bp.SafeHeightPx);

        using var cutPaint = new SKPaint
        {
            Color = new SKColor(239, 68, 68, 220),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2,
            PathEffect = SKPathEffect.CreateDash([10, 6], 0),
            IsAntialias = true
        };
        using var safePaint = new SKPaint
        {
            Color = new SKColor(59, 130, 246, 220),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2,
            PathEffect = SKPathEffect.CreateDash([8, 6], 0),
            IsAntialias = true
        };

        // Red dashes mark the cut line and blue dashes mark the safe area.
        canvas.DrawRect(cutRect, cutPaint);
        canvas.DrawRect(safeRect, safePaint);
    }

    private static void DrawWatermark(SKCanvas canvas, Blueprint bp, string text)
    {
        canvas.Save();
        // The text is rotated -30 degrees about the card centre. Its size is 10% of the bleed
        // width, so an 825 px card uses 82.5 px, and its baseline passes through the centre.
        canvas.RotateDegrees(-30, bp.BleedWidthPx / 2f, bp.BleedHeightPx / 2f);
        using var font = new SKFont(SKTypeface.Default, bp.BleedWidthPx * 0.1f);
        using var paint = new SKPaint
        {
            Color = new SKColor(255, 255, 255, 70),
            IsAntialias = true
        };
        canvas.DrawText(text, bp.BleedWidthPx / 2f, bp.BleedHeightPx / 2f, SKTextAlign.Center, font, paint);
        canvas.Restore();
    }

    private static SKRect ComputeFitRect(float srcW, float srcH, SKRect target, ImageFitMode mode)
    {
        // Zero or negative source sizes fall back to filling the target exactly, which avoids
        // division by zero.
        if (srcW <= 0 || srcH <= 0) return target;
        if (mode == ImageFitMode.Stretch) return target;

        var scaleX = target.Width / srcW;
        var scaleY = target.Height / srcH;
        // Fill takes the larger scale so the image covers the target and the clip trims the
        // overflow; other modes take the smaller so it fits inside. Example: 200x100 into 100x100
        // gives 200x100 at left -50 for Fill, otherwise 100x50 at top 25.
        var scale = mode == ImageFitMode.Fill
            ? Math.Max(scaleX, scaleY)
            : Math.Min(scaleX, scaleY);

        var w = srcW * scale;
        var h = srcH * scale;
        var left = target.MidX - w / 2f;
        var top = target.MidY - h / 2f;
        return new SKRect(left, top, left + w, top + h);
    }

    /// <summary>
    /// Returns a new path that the caller must dispose; radius is only used for RoundedRect.
    /// </summary>
    private static SKPath CreateShapePath(ShapeKind kind, SKRect bounds, float radius)
    {
        var path = new SKPath();
        switch (kind)
        {
            case ShapeKind.Ellipse:
                path.AddOval(bounds);
                break;
            case ShapeKind.Hexagon:
                var cx = bounds.MidX;
                var cy = bounds.MidY;
                var rx = bounds.Width / 2f;
                var ry = bounds.Height / 2f;
                for (var i = 0; i < 6; i++)
                {
                    // Vertices step 60 degrees starting at -90, so the first point is top centre
                    // and the hexagon is pointy-topped, stretched by separate x and y radii to
                    // touch all four edges of the bounds.
                    var angle = Math.PI / 3 * i - Math.PI / 2;
                    var x = cx + (float)(rx * Math.Cos(angle));
                    var y = cy + (float)(ry * Math.Sin(angle));
                    if (i == 0) path.MoveTo(x, y);
                    else path.LineTo(x, y);
                }
                path.Close();
                break;
            case ShapeKind.RoundedRect:
                path.AddRoundRect(bounds, radius, radius);
                break;
            default:
                path.AddRect(bounds);
                break;
        }
        return path;
    }

    public void Dispose()
    {
        // Also ends the text renderer's use of the cache, since it shares this instance; do not
        // render after disposing.
        _assets.Dispose();
    }
}
