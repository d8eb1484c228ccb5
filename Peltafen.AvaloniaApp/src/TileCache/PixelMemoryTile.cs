using System.Buffers;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Tiles;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.TileCache;

/// <summary>
/// Contains a tile which can store a pixel map as a <see cref="Memory{T}"/>.
/// </summary>
/// <typeparam name="TPixel">The pixel format.</typeparam>
public class PixelMemoryTile<TPixel> : TileBase, IDisposable
    where TPixel : struct, IPixel
{
    /// <summary>
    /// Creates a new <see cref="PixelMemoryTile{TPixel}"/>.
    /// </summary>
    /// <param name="tileLocation">The tile location in tile space.</param>
    /// <param name="tileSize">The tile size.</param>
    /// <param name="image">The image.</param>
    public PixelMemoryTile(
        IntPoint tileLocation,
        int tileSize,
        Memory<TPixel> image,
        IMemoryOwner<TPixel>? memoryOwner = null) : base(tileLocation, tileSize)
    {
        // Image need not come from MemoryOwner; the two are stored independently and nothing
        // checks that they match.
        Image       = image;
        MemoryOwner = memoryOwner;
    }

    /// <summary>
    /// Gets or sets the <see cref="Image"/> contained in this tile.
    /// </summary>
    public Memory<TPixel> Image { get; set; }
    /// <summary>
    /// Assigning a new owner does not dispose the previous one, so the caller must release it
    /// first.
    /// </summary>
    public IMemoryOwner<TPixel>? MemoryOwner { get; set; }

    /// <inheritdoc />
    public void Dispose()
    {
        // Without an owner, Dispose does nothing and the caller keeps ownership of Image's memory.
        MemoryOwner?.Dispose();
    }
}
