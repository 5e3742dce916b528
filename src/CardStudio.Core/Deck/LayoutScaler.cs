using CardStudio.Core.Models;

namespace CardStudio.Core.Deck;

/// <summary>
/// Scales a template layout from its current bleed size to a print preset's bleed size, so
/// the card keeps its proportions.
/// </summary>
public static class LayoutScaler
{
    /// <summary>
    /// Rescales the geometry of <paramref name="blueprint"/> to <paramref name="preset"/>'s bleed and
    /// applies the preset; does nothing when the blueprint already uses that preset at that bleed size.
    /// </summary>
    public static void ApplyPresetScaled(Blueprint blueprint, PrintPreset preset)
    {
        // Returning early keeps repeated calls from piling up rounding drift.
        if (blueprint.PresetId == preset.Id
            && blueprint.BleedWidthPx == preset.BleedWidthPx
            && blueprint.BleedHeightPx == preset.BleedHeightPx)
        {
            return;
        }

        var fromWidth = blueprint.BleedWidthPx;
        var fromHeight = blueprint.BleedHeightPx;
        var toWidth = preset.BleedWidthPx;
        var toHeight = preset.BleedHeightPx;
        // A zero source size keeps a scale of 1, which avoids dividing by zero; only the preset is
        // applied then.
        var scaleX = fromWidth > 0 ? (float)toWidth / fromWidth : 1;
        var scaleY = fromHeight > 0 ? (float)toHeight / fromHeight : 1;
        // Uniform sizes use the smaller axis scale. For 750x1050 to 825x1125, scaleX is 1.1 and
        // scaleY about 1.071, so strokes use 1.071.
        var strokeScale = Math.Min(scaleX, scaleY);

        foreach (var layer in blueprint.Layers)
        {
            // Positions are rounded to whole pixels, and widths and heights never go below 1.
            layer.X = MathF.Round(layer.X * scaleX);
            layer.Y = MathF.Round(layer.Y * scaleY);
            layer.Width = Math.Max(1, MathF.Round(layer.Width * scaleX));
            layer.Height = Math.Max(1, MathF.Round(layer.Height * scaleY));

            switch (layer)
            {
                case DynamicTextLayer text:
                    // Font sizes never go below 6 and pip sizes never below 4, while the other
                    // scaled values stay unrounded.
                    text.FontSize = Math.Max(6, MathF.Round(text.FontSize * strokeScale));
                    text.MinFontSize = Math.Max(6, MathF.Round(text.MinFontSize * strokeScale));
                    text.OutlineWidth *= strokeScale;
                    text.ShadowOffsetX *= strokeScale;
                    text.ShadowOffsetY *= strokeScale;
                    break;
                case PipRepeaterLayer pips:
                    pips.PipSize = Math.Max(4, MathF.Round(pips.PipSize * strokeScale));
                    pips.PipSpacing *= strokeScale;
                    break;
                case ShapeBadgeLayer shape:
                    shape.CornerRadius *= strokeScale;
                    shape.StrokeWidth *= strokeScale;
                    break;
                case ImageLayer image:
                    image.CornerRadius *= strokeScale;
                    break;
                case NineSliceFrameLayer frame:
                    frame.SliceLeft *= strokeScale;
                    frame.SliceTop *= strokeScale;
                    frame.SliceRight *= strokeScale;
                    frame.SliceBottom *= strokeScale;
                    break;
            }
        }

        // This must come last, because the scale above reads the old bleed size from the
        // blueprint.
        blueprint.ApplyPreset(preset);
    }
}
