using System.Reflection;
using SkiaSharp;
using Svg.Skia;

namespace CardStudio.Rendering;

/// <summary>
/// Loads pictures and SVGs once and keeps them until they are invalidated or the cache is disposed.
/// Shared by the card and text renderers.
/// </summary>
public sealed class AssetCache : IDisposable
{
    private readonly Dictionary<string, SKSvg> _svgs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SKBitmap> _bitmaps = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Reads "#RGB", "#RRGGBB", "#AARRGGBB" or a colour name ("blue"); anything else gives the fallback.</summary>
    public static SKColor ParseColor(string? text, SKColor fallback)
    {
        var value = text?.Trim();
        if (string.IsNullOrEmpty(value)) return fallback;
        if (value.StartsWith('#'))
            return SKColor.TryParse(value, out var color) ? color : fallback;
        return typeof(SKColors).GetField(value, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null) is SKColor named
            ? named
            : fallback;
    }

    /// <summary>
    /// The SVG file at <paramref name="key"/> when it exists, else one built from the fallback's SVG
    /// text; null when neither gives one (a PNG frame, or a file that is not readable SVG).
    /// </summary>
    public SKSvg? GetOrLoadSvg(string key, Func<string?>? fallbackSvgText)
    {
        lock (_gate)
        {
            if (_svgs.TryGetValue(key, out var cached)) return cached;
            SKSvg? svg = null;
            if (key.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) && File.Exists(key))
            {
                // A file that is not readable SVG gives no picture, as an unreadable bitmap does.
                try { svg = SKSvg.CreateFromFile(key); }
                catch (System.Xml.XmlException) { }
            }
            else if (fallbackSvgText?.Invoke() is { } text)
                svg = SKSvg.CreateFromSvg(text);
            if (svg is not null) _svgs[key] = svg;
            return svg;
        }
    }

    /// <summary>The decoded picture at <paramref name="path"/>, or null when it is missing or unreadable.</summary>
    public SKBitmap? GetOrLoadBitmap(string path)
    {
        lock (_gate)
        {
            if (_bitmaps.TryGetValue(path, out var cached)) return cached;
            if (!File.Exists(path)) return null;
            var bitmap = SKBitmap.Decode(path);
            if (bitmap is not null) _bitmaps[path] = bitmap;
            return bitmap;
        }
    }

    /// <summary>Forgets what was loaded from <paramref name="path"/>, so the next use reads the file again.</summary>
    public void Invalidate(string path)
    {
        lock (_gate)
        {
            if (_svgs.Remove(path, out var svg)) svg.Dispose();
            if (_bitmaps.Remove(path, out var bitmap)) bitmap.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var svg in _svgs.Values) svg.Dispose();
            foreach (var bitmap in _bitmaps.Values) bitmap.Dispose();
            _svgs.Clear();
            _bitmaps.Clear();
        }
    }
}
