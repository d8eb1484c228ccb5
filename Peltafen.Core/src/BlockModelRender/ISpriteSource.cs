/*
 * Supplies an optional sprite reference and an opacity check for an x, y, z position.
 */
using Peltafen.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.BlockModelRender;

public interface ISpriteSource
{
    Task<IRef<Image<Rgba32>>?> GetSprite(int x, int y, int z);
    bool IsOpaque(int x, int y, int z);
}
