using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles.ImageSharp;

/// <summary>
/// Tile implementation using ImageSharp images with 32-bit BGRA pixels
/// </summary>
public class ImageSharpTile(IntPoint tileLocation, int tileSize, Image<Bgra32> image) : TileBase(tileLocation, tileSize), IDisposable
{
    public Image<Bgra32>? Image { get; set; } = image;

    public void Dispose()
    {
        Image?.Dispose();
        // Nulling the image makes a second Dispose call do nothing and lets later use see that the
        // image is gone.
        Image = null;
    }
}
