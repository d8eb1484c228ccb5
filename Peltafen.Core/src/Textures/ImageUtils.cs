/*
 * Per-pixel checks on RGBA images, each reading rows through the pixel memory. They find the
 * average color of nearly opaque pixels, whether a texture is mostly gray, and whether any pixel
 * is partly transparent.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Textures;

public static class ImageUtils
{
    public static Rgb24? GetAverageColor(Image<Rgba32> texture)
    {
        // Get average color of mostly opaque pixels

        var total = 0;
        var r = 0.0;
        var g = 0.0;
        var b = 0.0;

        for (var y = 0; y < texture.Height; y++)
        {
            var span = texture.DangerousGetPixelRowMemory(y).Span;

            for (var x = 0; x < texture.Width; x++)
            {
                var pixel = span[x];

                // Only pixels with alpha 240 or more count. The byte casts below truncate, so red
                // values 10 and 13 average 11.5 and give 11.
                if (pixel.A >= 240)
                {
                    total++;
                    r += pixel.R;
                    g += pixel.G;
                    b += pixel.B;
                }
            }
        }

        if (total == 0)
        {
            // no opaque pixels
            return null;
        }

        return new Rgb24((byte) (r / total), (byte) (g / total),
            (byte) (b / total));
    }
    
    public static bool IsTintable(Image<Rgba32> texture)
    {
        // Determine if a texture is tintable
        // - A tintable texture is white or grayscale

        var total = 0;
        var grayscale = 0;

        for (var y = 0; y < texture.Height; y++)
        {
            var span = texture.DangerousGetPixelRowMemory(y).Span;

            for (var x = 0; x < texture.Width; x++)
            {
                var pixel = span[x];

                if (pixel.A >= 240)
                {
                    total++;

                    // A pixel counts as gray when every pair of channels differs by at most 4; for
                    // example (120, 123, 121) passes.
                    var dr = Math.Abs(pixel.R - pixel.G);
                    var dg = Math.Abs(pixel.R - pixel.B);
                    var db = Math.Abs(pixel.B - pixel.G);

                    if (dr <= 4 && dg <= 4 && db <= 4)
                    {
                        grayscale++;
                    }
                }
            }
        }

        // Uses integer division: with 20 counted pixels, 2 gray ones are enough. An image with no
        // pixel of alpha 240 or more gives 0 >= 0, so it counts as tintable.
        return grayscale >= total / 8;
    }
    
    public static bool HasTransparency(Image<Rgba32> image)
    {
        for (var y = 0; y < image.Height; y++)
        {
            var span = image.DangerousGetPixelRowMemory(y).Span;

            for (var x = 0; x < image.Width; x++)
            {
                var pixel = span[x];

                // Alpha 0 and alpha 255 are both treated as not transparent; only values in
                // between count.
                if (pixel.A != 0 && pixel.A != 0xFF)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
