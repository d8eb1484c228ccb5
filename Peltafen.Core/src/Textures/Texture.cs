/*
 * A square view of Size pixels into a larger image, starting at offset (u, v), as placed on a
 * sprite sheet. Pixel reads are shifted by that offset, and opacity is computed once from the
 * covered region.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Textures;

public class Texture : ITexture
{
    private readonly Image<Rgba32> _image;
    private readonly int _u;
    private readonly int _v;

    public Texture(Image<Rgba32> image, int u, int v, int size)
    {
        _image = image;
        _u = u;
        _v = v;
        Size = size;

        Width = Size;
        Height = Size;
        // Computed last because the scan reads the offsets, Width and Height set above. It
        // reflects the pixels present at construction.
        IsOpaque = GetIsOpaque();
    }


    /// <summary>
    ///     Determines is the texture is opaque and doesnt contain an alpha channel.
    /// </summary>
    private bool GetIsOpaque()
    {
        for (var y = _v; y < Height + _v; y++)
        {
            var row = _image.DangerousGetPixelRowMemory(y).Span;
            for (var x = _u; x < Width + _u; x++)
            {
                ref var px = ref row[x];
                if (px.A != 255)
                {
                    return false;
                }
            }
        }

        return true;
    }

    public int Width { get; }
    public int Height { get; }
    public int Size { get; }

    public Rgba32 GetPixel(int u, int v)
    {
        u += _u;
        v += _v;
        if (u >= _image.Width || v >= _image.Height)
        {
            // Coordinates shifted past the image's right or bottom edge return a default pixel
            // rather than throwing.
            return new Rgba32();
        }

        return _image[u, v];
    }

    public bool IsOpaque { get; }
}
