/*
 * Value converters for XAML bindings. Hex strings become Avalonia colors and brushes through the
 * renderer's color parser, layer types map to short badge labels and colors, and frame source
 * paths become display names.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CardStudio.Core.Models;
using CardStudio.Rendering;
using SkiaSharp;

namespace CardStudio.App;

public sealed class HexColorConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Null or unparseable input falls back to white.
        var color = AssetCache.ParseColor(value as string, SKColors.White);
        return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Color color)
        {
            return "#FFFFFF";
        }

        // Alpha is written only when the color is not fully opaque, giving #AARRGGBB; otherwise
        // the result is #RRGGBB. For example, red with A=128 gives #80FF0000.
        return color.A != 255
            ? $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}

public static class Converters
{
    public static readonly HexColorConverter HexColor = new();

    public static readonly IValueConverter LayerBadge = new FuncValueConverter<LayerBase, string>(layer => layer switch
    {
        DynamicTextLayer => "T",
        ImageLayer => "Pic",
        NineSliceFrameLayer => "Fr",
        PipRepeaterLayer => "×N",
        BarcodeQrLayer => "QR",
        ShapeBadgeLayer => "Sh",
        _ => "?",
    });

    /// <summary>
    /// Shape badges and any unmatched layer share the teal fallback, and a new brush is created on
    /// every conversion.
    /// </summary>
    public static readonly IValueConverter LayerBadgeBrush = new FuncValueConverter<LayerBase, IBrush>(layer => layer switch
    {
        DynamicTextLayer => new SolidColorBrush(Color.Parse("#3B82F6")),
        ImageLayer => new SolidColorBrush(Color.Parse("#A855F7")),
        NineSliceFrameLayer => new SolidColorBrush(Color.Parse("#D9902B")),
        PipRepeaterLayer => new SolidColorBrush(Color.Parse("#E0559A")),
        BarcodeQrLayer => new SolidColorBrush(Color.Parse("#64748B")),
        _ => new SolidColorBrush(Color.Parse("#14A38B")),
    });

    public static readonly IValueConverter FrameName = new FuncValueConverter<string, string>(source =>
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        var name = source.StartsWith("builtin://", StringComparison.OrdinalIgnoreCase)
            ? source["builtin://".Length..].Replace('_', ' ')
            : Path.GetFileNameWithoutExtension(source);

        if (name.Length == 0)
        {
            return source;
        }

        return char.ToUpperInvariant(name[0]) + name[1..];
    });

    public static readonly IValueConverter HexBrush = new FuncValueConverter<string, IBrush>(hex =>
    {
        // Unlike HexColor, unparseable input gives transparent here.
        var color = AssetCache.ParseColor(hex, SKColors.Transparent);
        return new SolidColorBrush(Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));
    });
}
