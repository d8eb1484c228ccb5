/*
 * A tile whose content is an ImageSharp Bgra32 image; its location and size are passed to the
 * TileBase constructor.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Core.Tiles.ImageSharp;

public class ImageTile : TileBase
{
    public ImageTile(IntPoint tileLocation, int tileSize, Image<Bgra32> image) : base(tileLocation, tileSize)
    {
        Image = image;
    }

    public Image<Bgra32> Image { get; }
}
