/*
 * Paints a seeded landscape into a rectangle on a Skia canvas: a gradient sky, soft glows, a
 * haloed sun with rings, three mountain ridges, stars and a dark vignette. The seed text is hashed
 * into one Random that every shape draws from in a fixed order, so the same text repeats the same
 * picture. Adding, removing or reordering a draw shifts every later shape. All painting happens
 * inside a layer that is faded by the opacity and merged at the end.
 */
using SkiaSharp;

namespace CardStudio.Rendering;

public static class PlaceholderArt
{
    public static void Draw(SKCanvas canvas, SKRect bounds, string seedText, float opacity = 1f)
    {
        // Degenerate bounds return before SaveLayer, so no Restore is owed.
        if (bounds.Width <= 1 || bounds.Height <= 1)
        {
            return;
        }

        // StableHash is used because string.GetHashCode varies between processes, which would
        // change the art on each run.
        var random = new Random(StableHash(seedText));
        var baseHue = random.Next(360);
        // The accent sits 150 to 209 degrees from the base hue; for example, base 300 plus 150
        // plus 20 gives 470, which wraps to 110.
        var accentHue = (baseHue + 150 + random.Next(60)) % 360;
        var min = Math.Min(bounds.Width, bounds.Height);

        // Opacity is clamped and scaled to a byte, so 0.5 gives alpha 127. Because the layer
        // applies it once, overlapping shapes fade as one image rather than showing through each
        // other.
        using var layer = new SKPaint { Color = SKColors.White.WithAlpha((byte)(255 * Math.Clamp(opacity, 0, 1))) };
        canvas.SaveLayer(bounds, layer);

        using (var backdrop = new SKPaint { IsAntialias = true })
        {
            backdrop.Shader = SKShader.CreateLinearGradient(
                new SKPoint(bounds.Left, bounds.Top),
                new SKPoint(bounds.Right, bounds.Bottom),
                [
                    SKColor.FromHsl(baseHue, 62, 13),
                    SKColor.FromHsl((baseHue + 28) % 360, 68, 30),
                    SKColor.FromHsl((baseHue + 58) % 360, 72, 44)
                ],
                [0f, 0.55f, 1f],
                SKShaderTileMode.Clamp);
            canvas.DrawRect(bounds, backdrop);
        }

        // Even glows use the accent hue. Odd ones take base plus 40 to 89, and only those call
        // Next, which advances the sequence.
        for (var i = 0; i < 5; i++)
        {
            var glowCenter = new SKPoint(
                bounds.Left + (float)random.NextDouble() * bounds.Width,
                bounds.Top + (float)random.NextDouble() * bounds.Height);
            // Each glow radius is 22% to 60% of the shorter side.
            var glowRadius = min * (0.22f + (float)random.NextDouble() * 0.38f);
            var glowColor = SKColor.FromHsl((i % 2 == 0 ? accentHue : baseHue + 40 + random.Next(50)) % 360, 85, 62);

            using var glow = new SKPaint
            {
                IsAntialias = true,
                BlendMode = SKBlendMode.Screen,
                Shader = SKShader.CreateRadialGradient(
                    glowCenter,
                    glowRadius,
                    [glowColor.WithAlpha(120), glowColor.WithAlpha(0)],
                    [0f, 1f],
                    SKShaderTileMode.Clamp)
            };
            canvas.DrawCircle(glowCenter, glowRadius, glow);
        }

        // A large off-center sun plus halo gives the generated image a clear focal point.
        var sun = new SKPoint(
            bounds.Left + bounds.Width * (0.30f + (float)random.NextDouble() * 0.40f),
            bounds.Top + bounds.Height * (0.34f + (float)random.NextDouble() * 0.22f));
        // The core radius is 13% to 20% of the shorter side; the halo reaches 3.2 times that.
        var sunRadius = min * (0.13f + (float)random.NextDouble() * 0.07f);
        var sunColor = SKColor.FromHsl(accentHue, 90, 74);
        using (var sunGlow = new SKPaint
        {
            IsAntialias = true,
            BlendMode = SKBlendMode.Screen,
            Shader = SKShader.CreateRadialGradient(
                sun,
                sunRadius * 3.2f,
                [sunColor.WithAlpha(150), sunColor.WithAlpha(0)],
                [0f, 1f],
                SKShaderTileMode.Clamp)
        })
        {
            canvas.DrawCircle(sun, sunRadius * 3.2f, sunGlow);
        }
        using (var core = new SKPaint
        {
            IsAntialias = true,
            Color = SKColor.FromHsl(accentHue, 85, 86).WithAlpha(235)
        })
        {
            canvas.DrawCircle(sun, sunRadius, core);
        }

        using (var ring = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.5f, min * 0.006f)
        })
        {
            for (var ringIndex = 1; ringIndex <= 3; ringIndex++)
            {
                // Ring alphas are 54, 38 and 22, at 1.55, 2.1 and 2.65 times the core radius.
                ring.Color = SKColors.White.WithAlpha((byte)(70 - ringIndex * 16));
                canvas.DrawCircle(sun, sunRadius * (1f + ringIndex * 0.55f), ring);
            }
        }

        for (var range = 0; range < 3; range++)
        {
            // Ridge baselines rise 34%, 24% and 14% of the height above the bottom, with
            // amplitudes of 11%, 8.5% and 6%. Later ridges draw on top and are darker (lightness
            // 15, 11, 7) and more opaque (alpha 205, 230, 255).
            var rangeBaseline = bounds.Bottom - bounds.Height * (0.34f - range * 0.10f);
            var rangeAmplitude = bounds.Height * (0.11f - range * 0.025f);
            using var path = new SKPath();
            path.MoveTo(bounds.Left, bounds.Bottom);
            path.LineTo(bounds.Left, rangeBaseline);

            var previous = new SKPoint(bounds.Left, rangeBaseline);
            // Nine points fall at equal steps, so the last lands exactly on the right edge.
            for (var peak = 1; peak <= 9; peak++)
            {
                var next = new SKPoint(
                    bounds.Left + bounds.Width * peak / 9f,
                    rangeBaseline - rangeAmplitude * (float)(random.NextDouble() * 2 - 1));
                // Both control points sit at the midpoint X with the neighbouring Y values, giving
                // flat tangents at each point and smooth S-shaped slopes.
                var control = (previous.X + next.X) / 2;
                path.CubicTo(control, previous.Y, control, next.Y, next.X, next.Y);
                previous = next;
            }

            path.LineTo(bounds.Right, bounds.Bottom);
            path.Close();
            using var mountain = new SKPaint
            {
                IsAntialias = true,
                Color = SKColor.FromHsl((baseHue + 10) % 360, 55, 15 - range * 4).WithAlpha((byte)(205 + range * 25))
            };
            canvas.DrawPath(path, mountain);
        }

        using (var star = new SKPaint { IsAntialias = true })
        {
            for (var i = 0; i < 46; i++)
            {
                var x = bounds.Left + (float)random.NextDouble() * bounds.Width;
                // Stars keep to the top 70% of the rectangle, above most of the ridges.
                var y = bounds.Top + (float)random.NextDouble() * bounds.Height * 0.70f;
                star.Color = SKColors.White.WithAlpha((byte)(60 + random.Next(150)));
                canvas.DrawCircle(x, y, min * (0.002f + (float)random.NextDouble() * 0.004f), star);
            }
        }

        using (var haze = new SKPaint { IsAntialias = true })
        {
            var center = new SKPoint(bounds.MidX, bounds.MidY);
            var radius = Math.Max(bounds.Width, bounds.Height) * 0.72f;
            // The vignette stays clear inside 55% of a radius of 0.72 times the longer side, then
            // darkens to alpha 120 toward the corners.
            haze.Shader = SKShader.CreateRadialGradient(
                center,
                radius,
                [SKColors.Black.WithAlpha(0), SKColors.Black.WithAlpha(120)],
                [0.55f, 1f],
                SKShaderTileMode.Clamp);
            canvas.DrawRect(bounds, haze);
        }

        // Restore pops the SaveLayer, compositing everything at the chosen opacity.
        canvas.Restore();
    }

    private static int StableHash(string text)
    {
        unchecked
        {
            // This is the 32-bit FNV-1a offset basis and prime, applied per UTF-16 character. Null
            // or empty text yields the basis itself as the seed.
            var hash = (int)2166136261;
            foreach (var character in text ?? string.Empty)
            {
                hash = (hash ^ character) * 16777619;
            }

            return hash;
        }
    }
}
