/*
 * Bridges model data to the UI through binding converters. Hex colour strings become Avalonia
 * colours or brushes: AssetCache.ParseColor does the parsing, with a fallback colour, and its
 * channels are copied across. Layer objects become short badge labels and badge brushes.
 * Chosen-frame paths become display names. The static Converters class holds the single instances
 * that markup bindings reference.
 */
using System;
using System.Globalization;
using System.IO;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CardStudio.Core.Models;
using CardStudio.Rendering;

namespace CardStudio.App;

/// <summary>Parses a hex colour string into an Avalonia colour for the UI chrome
/// itself (palette swatches, selection tints) — distinct from the export path.</summary>
public sealed class HexColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A non-string value becomes null here, and white is passed as the fallback colour.
        var parsed = AssetCache.ParseColor(value as string, SkiaSharp.SKColors.White);
        return Avalonia.Media.Color.FromArgb(parsed.Alpha, parsed.Red, parsed.Green, parsed.Blue);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-colour input gives opaque white. Opaque colours drop the alpha byte, so A=255, R=16,
        // G=32, B=48 gives "#102030", while A=128 gives "#80102030" in ARGB order.
        if (value is not Avalonia.Media.Color c) return "#FFFFFF";
        return c.A == 255
            ? $"#{c.R:X2}{c.G:X2}{c.B:X2}"
            : $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}

/// <summary>Static converter instances shared between axaml bindings.</summary>
public static class Converters
{
    /// <summary>Single shared instance for axaml bindings.</summary>
    public static readonly HexColorConverter HexColor = new();

    /// <summary>
    /// Arms are tested in order, so a subclass takes the first listed type it derives from. Any
    /// type not listed, and a null reaching the switch, gets "?".
    /// </summary>
    public static readonly IValueConverter LayerBadge = new FuncValueConverter<LayerBase, string>(layer => layer switch
    {
        DynamicTextLayer => "T",
        ImageLayer => "Pic",
        NineSliceFrameLayer => "Fr",
        PipRepeaterLayer => "×N",
        BarcodeQrLayer => "QR",
        ShapeBadgeLayer => "Sh",
        _ => "?"
    });

    /// <summary>
    /// ShapeBadgeLayer has no arm of its own, so it shares the final fallback brush with every
    /// unlisted type.
    /// </summary>
    public static readonly IValueConverter LayerBadgeBrush = new FuncValueConverter<LayerBase, IBrush>(layer => layer switch
    {
        DynamicTextLayer => new SolidColorBrush(Avalonia.Media.Color.Parse("#3B82F6")),
        ImageLayer => new SolidColorBrush(Avalonia.Media.Color.Parse("#A855F7")),
        NineSliceFrameLayer => new SolidColorBrush(Avalonia.Media.Color.Parse("#D9902B")),
        PipRepeaterLayer => new SolidColorBrush(Avalonia.Media.Color.Parse("#E0559A")),
        BarcodeQrLayer => new SolidColorBrush(Avalonia.Media.Color.Parse("#64748B")),
        _ => new SolidColorBrush(Avalonia.Media.Color.Parse("#14A38B"))
    });

    /// <summary>Optimiser chosen-frame path → display name: strips the
    /// builtin:// scheme and underscores, or the folder and extension of a file path.</summary>
    public static readonly IValueConverter FrameName = new FuncValueConverter<string?, string>(source =>
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        string stem = source.StartsWith("builtin://", StringComparison.OrdinalIgnoreCase)
            ? source["builtin://".Length..].Replace('_', ' ')
            : Path.GetFileNameWithoutExtension(source);
        return stem.Length == 0 ? source : char.ToUpperInvariant(stem[0]) + stem[1..];
    });

    public static readonly IValueConverter HexBrush = new FuncValueConverter<string?, IBrush>(hex =>
    {
        // Transparent is the fallback here, unlike white in HexColorConverter.
        var parsed = AssetCache.ParseColor(hex, SkiaSharp.SKColors.Transparent);
        return new SolidColorBrush(Avalonia.Media.Color.FromArgb(parsed.Alpha, parsed.Red, parsed.Green, parsed.Blue));
    });
}
