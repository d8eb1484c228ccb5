/*
 * Converts between encoded image streams and tiles that hold Bgra32 pixels in pooled memory.
 * Loading decodes the stream, then copies the top-left tileSize by tileSize square row by row into
 * a buffer from the shared allocator, and the tile takes ownership of that buffer. Saving wraps
 * the tile's pixels as an image and encodes it with the format given at construction.
 */
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Allocation;
using Peltafen.Core.Tiles;
using Peltafen.Core.Tiles.ImageSharp;
using Peltafen.Geometry;
using Image = SixLabors.ImageSharp.Image;

namespace Peltafen.AvaloniaApp.TileCache;

/// <summary>
/// A tile serializer that can turn images into <see cref="PixelMemoryTile{TPixel}"/>s and vice-versa.
/// </summary>
public class ImageSharpPixelMemorySerializer : ITileSerializer<PixelMemoryTile<Bgra32>>
{
    private readonly IImageFormat _imageFormat;

    /// <summary>
    /// Creates a new <see cref="ImageSharpPixelMemorySerializer"/>.
    /// </summary>
    /// <param name="imageFormat">The image format.</param>
    public ImageSharpPixelMemorySerializer(IImageFormat imageFormat)
    {
        _imageFormat = imageFormat;
    }

    /// <inheritdoc />
    public async Task<PixelMemoryTile<Bgra32>> DeserializeTileAsync(
        Stream stream,
        IntPoint tilePoint,
        int tileSize)
    {
        // The decoded image is disposed when the method returns, so the tile keeps no reference to
        // it.
        using var image = await Image.LoadAsync<Bgra32>(stream).ConfigureAwait(false);

        // One flat buffer of tileSize squared pixels. For example, 256 gives 65536 pixels.
        var memoryOwner = Allocator<Bgra32>.Shared.Allocate(tileSize * tileSize);
        for (var y = 0; y < tileSize; y++)
        {
            // Wider images are cropped to tileSize. An image narrower or shorter than tileSize
            // makes the slice or row lookup throw.
            var pixelRow = image.DangerousGetPixelRowMemory(y)
                           .Span[..tileSize];
            // Row y starts at y times tileSize. For example, row 2 of a 256 tile starts at index
            // 512.
            pixelRow.CopyTo(memoryOwner.Memory.Span[(y * tileSize)..]);
        }

        // Passing the owner means disposing the tile returns the buffer to the allocator.
        return new PixelMemoryTile<Bgra32>(
            tilePoint,
            tileSize,
            memoryOwner.Memory,
            memoryOwner);
    }

    /// <inheritdoc />
    public async Task SerializeTileAsync(
        PixelMemoryTile<Bgra32> tile,
        Stream stream,
        ImageFormatSettings? settings = null)
    {
        using var image = Image.WrapMemory<Bgra32>(
            tile.Image,
            tile.TileSize,
            tile.TileSize);

        // The encoder is looked up by format in the image's own configuration.
        await image.SaveAsync(stream, image.GetConfiguration().ImageFormatsManager.FindEncoder(_imageFormat)).ConfigureAwait(false);
    }
}
