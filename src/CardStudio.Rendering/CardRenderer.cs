/*
 * Renders a card blueprint for one dataset row onto a SkiaSharp canvas. It fills the background,
 * then draws each visible layer in ascending ZIndex order with that row's rule overrides applied,
 * and finally adds the optional watermark and print guides on top. RenderBitmap allocates a
 * bleed-sized or cut-sized bitmap and hands its canvas to RenderToCanvas. FindTextProblems runs
 * the same visibility and override logic over text layers only, measuring fit without drawing
 * anything. One AssetCache is shared with the inline text renderer, so images, SVGs and icons go
 * through the same cache, and disposing the renderer disposes it.
 */
using CardStudio.Core.Evaluation;
using CardStudio.Core.Models;
using CardStudio.Core.Text;
using SkiaSharp;
using Svg.Skia;
using ZXing;
using ZXing.Common;
using ZXing.SkiaSharp;
using ZXing.SkiaSharp.Rendering;

namespace CardStudio.Rendering;

/// <summary>
/// The renderer owns the asset cache, so callers must dispose it to release what the cache holds.
/// </summary>
public sealed class CardRenderer : IDisposable
{
    private readonly InlineTextRenderer _textRenderer;
    /// <summary>
    /// Pixel threshold at 300 DPI for text that auto-fitting has shrunk too far. FindTextProblems
    /// scales it by Dpi/300, so at 600 DPI the limit is 42 px.
    /// </summary>
    public const float SmallTextPx = 21f;
    private readonly AssetCache _assets = new();

    public CardRenderer()
    {
        _textRenderer = new InlineTextRenderer(_assets);
    }

    /// <summary>
    /// This is the same instance the renderer and its text renderer draw from, and it is disposed
    /// along with the renderer.
    /// </summary>
    public AssetCache Assets => _assets;

    /// <summary>
    /// For every text layer, resolves the row's overrides and measures whether the template's
    /// tokens fit the layer bounds at the requested size. A problem is reported when nothing fits,
    /// or when fitting had to shrink the text below the DPI-scaled small-text threshold.
    /// </summary>
    public IReadOnlyList<TextProblem> FindTextProblems(Blueprint blueprint, DatasetRow row, IReadOnlyDictionary<string, IconAsset> iconRegistry)
    {
        var problems = new List<TextProblem>();
        foreach (var layer in blueprint.Layers.OfType<DynamicTextLayer>())
        {
            var overrides = RuleEvaluator.ResolveOverrides(layer, row);
            // Uses the same hidden and near-zero opacity cut as RenderToCanvas, so layers that
            // would not be drawn produce no problems.
            if (!(overrides.Visible ?? layer.Visible) || (overrides.Opacity ?? layer.Opacity) <= 0.001f) continue;
            var tokens = InlineTextParser.Parse(layer.TextTemplate, row);
            var bounds = new SKRect(layer.X, layer.Y, layer.X + layer.Width, layer.Y + layer.Height);
            var requestedFont = overrides.FontSize ?? layer.FontSize;
            var fit = _textRenderer.MeasureFit(layer, bounds, tokens, requestedFont);
            // A Dpi of zero or less falls back to a scale of 1. Dpi 150 gives 0.5, so the
            // threshold becomes 10.5 px.
            var dpiScale = blueprint.Dpi > 0 ? blueprint.Dpi / 300f : 1f;
            // Both conditions are needed, so text the author deliberately set small is not flagged
            // if it was not shrunk. Requested 18 px fitting at 18 px is not tiny; requested 40 px
            // fitting at 20 px is tiny at 300 DPI.
            var becameTiny = fit.FontSize < requestedFont && fit.FontSize < SmallTextPx * dpiScale;
            if (!fit.Fits || becameTiny)
            {
                // Overflows separates "no size fits" from "fits only when small"; FontSize records
                // the size the measurement ended at.
                problems.Add(new TextProblem(layer.Name, !fit.Fits, fit.FontSize));
            }
        }
        return problems;
    }

    /// <summary>
    /// Layers are always laid out in bleed coordinates. When trimming, the bitmap is cut-sized and
    /// the canvas is shifted so the cut area lands at the origin. The caller owns the returned
    /// bitmap.
    /// </summary>
    public SKBitmap RenderBitmap(
        Blueprint blueprint,
        DatasetRow row,
        IReadOnlyDictionary<string, IconAsset> iconRegistry,
        bool includePrintGuides = false,
        bool trimToCutSize = false,
        string? watermarkText = null,
        string? selectedLayerId = null)
    {
        var width = trimToCutSize ? blueprint.CutWidthPx : blueprint.BleedWidthPx;
        var height = trimToCutSize ? blueprint.CutHeightPx : blueprint.BleedHeightPx;
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bitmap);
        if (trimToCutSize)
        {
            // This assumes the bleed is split evenly on both sides. For example, a bleed width of
            // 822 and a cut width of 750 give a 36 px shift.
            var bleedOffsetX = (blueprint.BleedWidthPx - blueprint.CutWidthPx) / 2f;
            var bleedOffsetY = (blueprint.BleedHeightPx - blueprint.CutHeightPx) / 2f;
            canvas.Translate(-bleedOffsetX, -bleedOffsetY);
        }
        RenderToCanvas(canvas, blueprint, row, iconRegistry, includePrintGuides, watermarkText, selectedLayerId);
        return bitmap;
    }

    /// <summary>
    /// Draws in bleed coordinates, on top of whatever transform the canvas already carries, such as
    /// RenderBitmap's trim shift. The watermark and guides come after every layer, so they always
    /// sit on top.
    /// </summary>
    public void RenderToCanvas(
        SKCanvas canvas,
        Blueprint blueprint,
        DatasetRow row,
        IReadOnlyDictionary<string, IconAsset> iconRegistry,
        bool includePrintGuides = false,
        string? watermarkText = null,
        string? selectedLayerId = null)
    {
        var background = AssetCache.ParseColor(blueprint.BackgroundHex, new SKColor(15, 23, 42));
        using var backgroundPaint = new SKPaint { Color = background };
        canvas.DrawRect(0, 0, blueprint.BleedWidthPx, blueprint.BleedHeightPx, backgroundPaint);

        // OrderBy is a stable sort, so layers with equal ZIndex keep their list order and later
        // ones draw over earlier ones.
        foreach (var layer in blueprint.Layers.OrderBy(l => l.ZIndex))
        {
            // A null override property means the layer's own value is used, hence the ?? fallbacks
            // throughout.
            var overrides = RuleEvaluator.ResolveOverrides(layer, row);
            if (!(overrides.Visible ?? layer.Visible)) continue;
            // Clamping keeps the later 255 * opacity byte conversions within 0 to 255.
            var opacity = Math.Clamp(overrides.Opacity ?? layer.Opacity, 0f, 1f);
            if (opacity <= 0.001f) continue;
            var bounds = new SKRect(layer.X, layer.Y, layer.X + layer.Width, layer.Y + layer.Height);

            // Save here pairs with the Restore after the switch, undoing the rotation and any
            // state left by the layer's drawing before the next layer starts.
            canvas.Save();
            if (Math.Abs(layer.RotationDegrees) > 0.01f)
            {
                // Rotation is about the centre of the layer bounds; angles within 0.01 degrees are
                // skipped.
                canvas.RotateDegrees(layer.RotationDegrees, bounds.MidX, bounds.MidY);
            }
            switch (layer)
            {
                case ImageLayer image:
                    RenderImageLayer(canvas, image, bounds, row, overrides, opacity);
                    break;
                case NineSliceFrameLayer frame:
                    RenderNineSliceFrame(canvas, frame, bounds, overrides, opacity);
                    break;
                case ShapeBadgeLayer shape:
                    RenderShapeLayer(canvas, shape, bounds, overrides, opacity);
                    break;
                case DynamicTextLayer dynamicText:
                    var tokens = InlineTextParser.Parse(dynamicText.TextTemplate, row);
                    // Text colour precedence runs from the override text colour, to the override
                    // tint, to the layer's own colour, with white as the fallback passed to
                    // ParseColor.
                    var textColor = AssetCache.ParseColor(overrides.TextColorHex ?? overrides.TintHex ?? dynamicText.TextColorHex, SKColors.White);
                    var fontSize = overrides.FontSize ?? dynamicText.FontSize;
                    _textRenderer.Render(canvas, dynamicText, bounds, tokens, iconRegistry, textColor, fontSize, opacity);
                    break;
                case BarcodeQrLayer barcode:
                    RenderBarcodeLayer(canvas, barcode, bounds, row, opacity);
                    break;
                case PipRepeaterLayer pips:
                    RenderPipRepeaterLayer(canvas, pips, bounds, row, overrides, iconRegistry, opacity);
                    break;
            }
            // Drawn before Restore, so the selection outline follows the layer's rotation. The
            // handle is a 16 px square at the bottom-right corner, reaching 14 px inward and 2 px
            // outward.
            if (selectedLayerId != null && layer.Id == selectedLayerId)
            {
                using var outline = new SKPaint
                {
                    Color = new SKColor(56, 189, 248, 230),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 3,
                    IsAntialias = true
                };
                canvas.DrawRect(bounds, outline);
                var handle = new SKRect(bounds.Right - 14, bounds.Bottom - 14, bounds.Right + 2, bounds.Bottom + 2);
                using var handlePaint = new SKPaint { Color = new SKColor(56, 189, 248), IsAntialias = true };
                canvas.DrawRect(handle, handlePaint);
            }
            canvas.Restore();
        }

        // Null, empty or whitespace-only watermark text draws nothing.
        if (!string.IsNullOrWhiteSpace(watermarkText))
        {
            DrawWatermark(canvas, blueprint, watermarkText);
        }

        if (includePrintGuides)
        {
            DrawPrintGuides(canvas, blueprint);
        }
    }

    /// <summary>
    /// The path comes from the override or from interpolating the template with the row. A missing
    /// file with placeholders turned off draws nothing; otherwise the mask clip is applied first,
    /// so both the placeholder and the real image are clipped to it.
    /// </summary>
    private void RenderImageLayer(SKCanvas canvas, ImageLayer layer, SKRect bounds, DatasetRow? row, LayerOverrides overrides, float opacity)
    {
        var resolved = overrides.SourceOverride ?? InlineTextParser.InterpolateVariables(layer.SourceTemplate, row);
        var exists = !string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved);
        if (!exists && !layer.ShowPlaceholder)
        {
            return;
        }

        canvas.Save();
        switch (layer.MaskShape)
        {
            case ImageMaskShape.Circle:
                using (var ellipse = CreateShapePath(ShapeKind.Ellipse, bounds, 0))
                {
                    canvas.ClipPath(ellipse, SKClipOperation.Intersect, true);
                }
                break;
            case ImageMaskShape.Hexagon:
                using (var hex = CreateShapePath(ShapeKind.Hexagon, bounds, 0))
                {
                    canvas.ClipPath(hex, SKClipOperation.Intersect, true);
                }
                break;
            // A rounded-rectangle mask with a radius of 0 or less falls through to the plain
            // rectangular clip.
            case ImageMaskShape.RoundedRectangle when layer.CornerRadius > 0:
                using (var rect = new SKPath())
                {
                    rect.AddRoundRect(bounds, layer.CornerRadius, layer.CornerRadius);
                    canvas.ClipPath(rect, SKClipOperation.Intersect, true);
                }
                break;
            default:
                canvas.ClipRect(bounds, SKClipOperation.Intersect);
                break;
        }

        if (!exists)
        {
            // The placeholder label is the row's non-empty Name value, then the row's Id, then the
            // layer name.
            var label = row?.GetValue("Name") is { Length: > 0 } name ? name : row?.Id ?? layer.Name;
            PlaceholderArt.Draw(canvas, bounds, label, opacity);
            // This branch returns early, so it must restore the clip itself to keep Save and
            // Restore balanced.
            canvas.Restore();
            return;
        }

        var tint = overrides.TintHex ?? layer.TintHex;
        // Opacity travels in the paint alpha. A tint multiplies the image colours through
        // Modulate, so a white tint leaves them unchanged.
        using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha((byte)(255 * opacity)) };
        if (!string.IsNullOrWhiteSpace(tint))
        {
            paint.ColorFilter = SKColorFilter.CreateBlendMode(AssetCache.ParseColor(tint, SKColors.White), SKBlendMode.Modulate);
        }

        var ext = Path.GetExtension(resolved);
        // The extension test ignores case, so ".SVG" also takes the vector path. The translate and
        // scale below stay inside the Save from the mask step and are undone by the final Restore.
        if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            var svg = _assets.GetOrLoadSvg(resolved, null);
            if (svg?.Picture != null)
            {
                var cull = svg.Picture.CullRect;
                var target = ComputeFitRect(cull.Width, cull.Height, bounds, layer.FitMode);
                canvas.Translate(target.Left, target.Top);
                canvas.Scale(target.Width / cull.Width, target.Height / cull.Height);
                canvas.DrawPicture(svg.Picture, paint);
            }
        }
        else
        {
            var bmp = _assets.GetOrLoadBitmap(resolved);
            if (bmp != null)
            {
                var dest = ComputeFitRect(bmp.Width, bmp.Height, bounds, layer.FitMode);
                canvas.DrawBitmap(bmp, dest, paint);
            }
        }
        canvas.Restore();
    }

    /// <summary>
    /// SVG frames are stretched to the bounds as a whole picture. Only bitmap frames use the slice
    /// insets, through a nine-patch draw.
    /// </summary>
    private void RenderNineSliceFrame(SKCanvas canvas, NineSliceFrameLayer layer, SKRect bounds, LayerOverrides overrides, float opacity)
    {
        var source = overrides.SourceOverride ?? layer.FrameSource;
        var tintHex = overrides.TintHex ?? layer.TintHex;
        SKColor? tint = !string.IsNullOrWhiteSpace(tintHex) ? AssetCache.ParseColor(tintHex, SKColors.White) : null;

        // The lambda lets the cache obtain the picture from BuiltInFrames for the same source key.
        var svg = _assets.GetOrLoadSvg(source, () => BuiltInFrames.Resolve(source));
        if (svg?.Picture != null)
        {
            var cull = svg.Picture.CullRect;
            // Empty picture bounds draw nothing, which also keeps the scale below from dividing by
            // zero.
            if (cull.Width <= 0 || cull.Height <= 0) return;
            canvas.Save();
            canvas.Translate(bounds.Left, bounds.Top);
            canvas.Scale(bounds.Width / cull.Width, bounds.Height / cull.Height);
            // Shifting by the cull origin maps a picture whose content does not start at 0,0 onto
            // the bounds. Canvas transforms apply to drawing in reverse order, so this must come
            // after the scale.
            canvas.Translate(-cull.Left, -cull.Top);
            using var paint = new SKPaint { IsAntialias = true };
            if (tint.HasValue)
            {
                // SrcIn replaces every colour with the tint while keeping the picture's own alpha
                // shape. Opacity is folded into the tint's alpha here, because this branch leaves
                // the paint colour untouched.
                paint.ColorFilter = SKColorFilter.CreateBlendMode(tint.Value.WithAlpha((byte)(255 * opacity)), SKBlendMode.SrcIn);
            }
            else if (opacity < 0.999f)
            {
                paint.Color = SKColors.White.WithAlpha((byte)(255 * opacity));
            }
            canvas.DrawPicture(svg.Picture, paint);
            canvas.Restore();
            return;
        }

        var bmp = _assets.GetOrLoadBitmap(source);
        if (bmp != null)
        {
            // The left and top insets are clamped between 1 and half the image, and the right and
            // bottom edges between half and width or height minus 1, so the centre rectangle is
            // never inverted. For a 100 px wide image, SliceLeft 30 and SliceRight 30 give 30 to
            // 70, while SliceLeft 80 and SliceRight 80 give a zero-width centre at 50.
            var center = new SKRectI(
                (int)Math.Clamp(layer.SliceLeft, 1, bmp.Width / 2f),
                (int)Math.Clamp(layer.SliceTop, 1, bmp.Height / 2f),
                (int)Math.Clamp(bmp.Width - layer.SliceRight, bmp.Width / 2f, bmp.Width - 1),
                (int)Math.Clamp(bmp.Height - layer.SliceBottom, bmp.Height / 2f, bmp.Height - 1));
            using var paint = new SKPaint { IsAntialias = true, Color = SKColors.White.WithAlpha((byte)(255 * opacity)) };
            if (tint.HasValue)
            {
                paint.ColorFilter = SKColorFilter.CreateBlendMode(tint.Value, SKBlendMode.Modulate);
            }
            // An image wrapper is created for each draw and disposed when the method returns.
            using var image = SKImage.FromBitmap(bmp);
            canvas.DrawImageNinePatch(image, center, bounds, SKFilterMode.Linear, paint);
        }
    }

    /// <summary>
    /// Opacity scales the fill's own alpha instead of replacing it, so alpha 200 at opacity 0.5
    /// becomes 100. The stroke is drawn afterward on the same path, so it straddles the shape's
    /// edge over the fill.
    /// </summary>
    private static void RenderShapeLayer(SKCanvas canvas, ShapeBadgeLayer layer, SKRect bounds, LayerOverrides overrides, float opacity)
    {
        var fill = AssetCache.ParseColor(overrides.FillHex ?? layer.FillHex, new SKColor(30, 41, 59));
        fill = fill.WithAlpha((byte)(fill.Alpha * opacity));
        using var fillPaint = new SKPaint { Color = fill, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var path = CreateShapePath(layer.Shape, bounds, layer.CornerRadius);
        canvas.DrawPath(path, fillPaint);

        var stroke = overrides.StrokeHex ?? layer.StrokeHex;
        if (!string.IsNullOrWhiteSpace(stroke) && layer.StrokeWidth > 0)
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

    private static void RenderBarcodeLayer(SKCanvas canvas, BarcodeQrLayer layer, SKRect bounds, DatasetRow? row, float opacity)
    {
        var value = InlineTextParser.InterpolateVariables(layer.ValueTemplate, row);
        // An empty interpolated value draws nothing, and so does a value with characters beyond
        // ASCII in a Code 128 barcode, which cannot encode them.
        if (string.IsNullOrWhiteSpace(value) || (!layer.IsQrCode && !System.Text.Ascii.IsValid(value))) return;

        // Each side is at least 64 px. The encoded bitmap is then stretched to fill the bounds, so
        // its aspect ratio follows the layer, not the code.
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

        using var bitmap = writer.Write(value);
        using var paint = new SKPaint { IsAntialias = false, Color = SKColors.White.WithAlpha((byte)(255 * opacity)) };
        canvas.DrawBitmap(bitmap, bounds, paint);
    }

    /// <summary>
    /// The count template must produce a positive integer, or nothing is drawn. The count is capped
    /// at MaxPips, and a MaxPips below 1 still allows one pip: a count of 12 with MaxPips 10 draws
    /// 10.
    /// </summary>
    private void RenderPipRepeaterLayer(SKCanvas canvas, PipRepeaterLayer layer, SKRect bounds, DatasetRow? row, LayerOverrides overrides, IReadOnlyDictionary<string, IconAsset> iconRegistry, float opacity)
    {
        var countText = InlineTextParser.InterpolateVariables(layer.CountTemplate, row).Trim();
        if (!int.TryParse(countText, out var count) || count <= 0) return;
        count = Math.Clamp(count, 0, Math.Max(1, layer.MaxPips));
        var tint = overrides.TintHex ?? layer.TintHex;
        var color = SKColors.White.WithAlpha((byte)(255 * opacity));
        // Pips are never smaller than 8 px.
        var pipSize = Math.Max(8, layer.PipSize);

        if (layer.LayoutMode == PipLayoutMode.Arc)
        {
            // The arc is rooted at the bottom centre of the bounds, and each pip adds 22 degrees
            // of span up to 140. For 3 pips the span is 66 degrees, starting at -123 and stepping
            // 33, so the angles are -123, -90 and -57. With y pointing down, -90 is straight up.
            var arcRadius = Math.Min(bounds.Width, bounds.Height * 2f) * 0.42f;
            var arcSpan = Math.Min(140f, count * 22f);
            var startAngle = -90f - arcSpan / 2f; // centered on "up"
            var angleStep = count > 1 ? arcSpan / (count - 1) : 0f;
            var centerX = bounds.MidX;
            var rootY = bounds.Bottom;
            for (var i = 0; i < count; i++)
            {
                var angleRad = (startAngle + i * angleStep) * Math.PI / 180.0;
                // Half the pip size is subtracted so each icon is centred on its arc point, not
                // hung from it.
                var x = centerX + (float)(arcRadius * Math.Cos(angleRad)) - pipSize / 2f;
                var y = rootY + (float)(arcRadius * Math.Sin(angleRad)) - pipSize / 2f;
                var r = new SKRect(x, y, x + pipSize, y + pipSize);
                _textRenderer.DrawIconInRect(canvas, layer.IconTag, r, tint, iconRegistry, color);
            }
            return;
        }

        // The row is centred horizontally. For example, 3 pips of 20 px with 5 px spacing span 70
        // px, starting at MidX - 35.
        var totalWidth = count * pipSize + Math.Max(0, count - 1) * layer.PipSpacing;
        var startX = bounds.MidX - totalWidth / 2f;
        var centerY = bounds.MidY - pipSize / 2f;
        for (var i = 0; i < count; i++)
        {
            var x = startX + i * (pipSize + layer.PipSpacing);
            var r = new SKRect(x, centerY, x + pipSize, centerY + pipSize);
            _textRenderer.DrawIconInRect(canvas, layer.IconTag, r, tint, iconRegistry, color);
        }
    }

    /// <summary>
    /// Both rectangles are centred in the bleed area. Because layout is in bleed coordinates, the
    /// red dashed cut line lines up with the bitmap edges when RenderBitmap trims; the blue dashed
    /// line marks the safe area.
    /// </summary>
    private static void DrawPrintGuides(SKCanvas canvas, Blueprint bp)
    {
        var cutLeft = (bp.BleedWidthPx - bp.CutWidthPx) / 2f;
        var cutTop = (bp.BleedHeightPx - bp.CutHeightPx) / 2f;
        var cutRect = new SKRect(cutLeft, cutTop, cutLeft + bp.CutWidthPx, cutTop + bp.CutHeightPx);

        var safeLeft = (bp.BleedWidthPx - bp.SafeWidthPx) / 2f;
        var safeTop = (bp.BleedHeightPx - bp.SafeHeightPx) / 2f;
        var safeRect = new SKRect(safeLeft, safeTop, safeLeft + bp.SafeWidthPx, safeTop + bp.SafeHeightPx);

        using var cutPaint = new SKPaint
        {
            Color = new SKColor(239, 68, 68, 220),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            PathEffect = SKPathEffect.CreateDash(new[] { 10f, 6f }, 0f),
            IsAntialias = true
        };
        canvas.DrawRect(cutRect, cutPaint);

        using var safePaint = new SKPaint
        {
            Color = new SKColor(59, 130, 246, 220),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            PathEffect = SKPathEffect.CreateDash(new[] { 8f, 6f }, 0f),
            IsAntialias = true
        };
        canvas.DrawRect(safeRect, safePaint);
    }

    /// <summary>
    /// Text is rotated -30 degrees about the bleed centre, which is counter-clockwise on Skia's
    /// y-down canvas. The font size is 10% of the bleed width, and the centre point is the text
    /// baseline, so the glyphs sit mostly above it.
    /// </summary>
    private static void DrawWatermark(SKCanvas canvas, Blueprint bp, string text)
    {
        canvas.Save();
        canvas.RotateDegrees(-30, bp.BleedWidthPx / 2f, bp.BleedHeightPx / 2f);
        using var font = new SKFont(SKTypeface.Default, bp.BleedWidthPx * 0.1f);
        using var paint = new SKPaint { Color = new SKColor(255, 255, 255, 70), IsAntialias = true };
        canvas.DrawText(text, bp.BleedWidthPx / 2f, bp.BleedHeightPx / 2f, SKTextAlign.Center, font, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Cover takes the larger scale and overflows the target, relying on the caller's clip; any
    /// other non-Stretch mode takes the smaller scale and letterboxes. A 200x100 source in a
    /// 100x100 target gives 200x100 at x -50 under Cover, or 100x50 at y +25 otherwise. Stretch or
    /// a non-positive source size returns the target unchanged.
    /// </summary>
    private static SKRect ComputeFitRect(float srcW, float srcH, SKRect target, ImageFitMode mode)
    {
        if (srcW <= 0 || srcH <= 0 || mode == ImageFitMode.Stretch) return target;
        var scaleX = target.Width / srcW;
        var scaleY = target.Height / srcH;
        var scale = mode == ImageFitMode.Cover ? Math.Max(scaleX, scaleY) : Math.Min(scaleX, scaleY);
        var w = srcW * scale;
        var h = srcH * scale;
        var x = target.MidX - w / 2f;
        var y = target.MidY - h / 2f;
        return new SKRect(x, y, x + w, y + h);
    }

    /// <summary>
    /// The caller must dispose the returned path. Radius is used only for RoundedRectangle.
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
                    // The first vertex is at -90 degrees, giving a point-up hexagon whose vertices
                    // lie on the ellipse inscribed in the bounds.
                    var angle = Math.PI / 3.0 * i - Math.PI / 2.0;
                    var x = cx + (float)(rx * Math.Cos(angle));
                    var y = cy + (float)(ry * Math.Sin(angle));
                    if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
                }
                path.Close();
                break;
            case ShapeKind.Star:
                for (var i = 0; i < 10; i++)
                {
                    // Five outer points from the top, with inner points at 40% of the radii between them.
                    var angle = Math.PI / 5.0 * i - Math.PI / 2.0;
                    var scale = i % 2 == 0 ? 1f : 0.4f;
                    var x = bounds.MidX + (float)(bounds.Width / 2f * scale * Math.Cos(angle));
                    var y = bounds.MidY + (float)(bounds.Height / 2f * scale * Math.Sin(angle));
                    if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
                }
                path.Close();
                break;
            case ShapeKind.RoundedRectangle:
                path.AddRoundRect(bounds, radius, radius);
                break;
            case ShapeKind.Rectangle:
            default:
                path.AddRect(bounds);
                break;
        }
        return path;
    }

    /// <summary>
    /// The cache disposed here is the same one the text renderer was given, so it is released too.
    /// </summary>
    public void Dispose()
    {
        _assets.Dispose();
    }

    /// <summary>
    /// A problem record covers both cases: Overflows is true when no size fit, and false when the
    /// text fit only by shrinking.
    /// </summary>
    public sealed record TextProblem(string LayerName, bool Overflows, float FontSize);
}
