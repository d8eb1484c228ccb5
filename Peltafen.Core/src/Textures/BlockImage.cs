using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Textures;

/// <summary>
/// An implementation of BlockImage that is read only, and will ensure that a (usually square) section of a larger image is referenced such that it is a tight fit - no pixel will exist outside of the given bounding rect
/// </summary>
public class BlockImage : IBlockImage
{
    private readonly Image<Rgba32> _image;
    private readonly int _u, _v;

    /// <summary>
    /// Create a block image 
    /// </summary>
    /// <param name="image">the image in which this block image appears</param>
    /// <param name="u">the top left u (x) coordinate of the block image within the larger image</param>
    /// <param name="v">the top left v (y) coordinate of the block image within the larger image</param>
    /// <param name="size">the width/height of the block image (block images are usually square but this could be a non square in the future if non-square atlasses are used)</param>
    public BlockImage(Image<Rgba32> image, int u, int v, int size)
    {
        _image = image;
        _u = u;
        _v = v;
        Size = size;
        Width = Size;
        Height = Size;
        // This runs after Width and Height are set because the scan reads them. Opacity is
        // computed once here and cached.
        IsOpaque = GetIsOpaque();
    }

    private bool GetIsOpaque()
    {
        for (int y = _v; y < Height + _v; y++)
        {
            // The row span is indexed with absolute x, so the whole block must lie inside the
            // source image.
            var row = _image.DangerousGetPixelRowMemory(y).Span;
            for (int x = _u; x < Width + _u; x++)
            {
                // A single pixel with alpha below 255 makes the block non-opaque, and the scan
                // stops there.
                if (row[x].A != 255)
                    return false;
            }
        }
        return true;
    }

    public int Width { get; }
    public int Height { get; }
    public int Size { get; }

    /// <summary>
    /// Get a pixel from within the (square) section of an image dedicated to this block
    /// </summary>
    public Rgba32 GetPixel(int u, int v)
    {
        u += _u;
        v += _v;
        // Coordinates past the right or bottom edge of the source image read as fully transparent
        // instead of indexing the image.
        if (u >= (_image?.Width ?? 0) || v >= (_image?.Height ?? 0))
            return new Rgba32(0, 0, 0, 0);
        return _image![u, v];
    }

    public bool IsOpaque { get; }
}
