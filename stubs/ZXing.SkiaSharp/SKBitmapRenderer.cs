// Stand-in for ZXing.Net.Bindings.SkiaSharp (not served by the package registry): only the
// renderer that CardStudio calls. It draws ZXing's module matrix into an SKBitmap for ZXing.Net's
// own BarcodeWriter<SKBitmap>.
using SkiaSharp;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing.SkiaSharp.Rendering;

public sealed class SKBitmapRenderer : IBarcodeRenderer<SKBitmap>
{
    public SKColor Foreground { get; set; } = SKColors.Black;
    public SKColor Background { get; set; } = SKColors.White;

    public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
        => Render(matrix, format, content, new EncodingOptions());

    public SKBitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
    {
        var bitmap = new SKBitmap(matrix.Width, matrix.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        for (var y = 0; y < matrix.Height; y++)
            for (var x = 0; x < matrix.Width; x++)
                bitmap.SetPixel(x, y, matrix[x, y] ? Foreground : Background);
        return bitmap;
    }
}
