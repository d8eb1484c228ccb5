/*
 * Texture contract: Rgba32 pixels read at integer u, v, plus one size and an opacity flag.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Textures;

public interface ITexture
{
    Rgba32 GetPixel(int u, int v);
    bool IsOpaque { get; }
    int Size { get; }
}
