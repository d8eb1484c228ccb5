using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Render.Chunkmap;

public static class ColorExtensions
{
    public static Bgra32 PreMul(this Bgra32 color)
    {
        return new Bgra32(
            (byte)((int)color.R * (int)color.A / 255),
            (byte)((int)color.G * (int)color.A / 255),
            (byte)((int)color.B * (int)color.A / 255),
            color.A);
    }
}
