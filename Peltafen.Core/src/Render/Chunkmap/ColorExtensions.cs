/*
 * Premultiplies a color's RGB by its alpha using truncating integer math; for example, R 100 at
 * alpha 64 becomes 6400 / 255 = 25.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Render.Chunkmap;

public static class ColorExtensions
{
    public static Bgra32 PreMul(this Bgra32 color)
    {
        return new Bgra32(
            (byte)(color.R * color.A / 255),
            (byte)(color.G * color.A / 255),
            (byte)(color.B * color.A / 255),
            color.A);
    }
}
