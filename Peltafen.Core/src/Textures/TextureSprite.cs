/*
 * Packs textures scaled to one size into sprite sheets of 25 by 25 slots. Each Add claims the next
 * slot number atomically and adds a sheet when that slot falls on a new one. It then draws a
 * cropped and resized copy into the slot and returns a Texture viewing that region of the shared
 * sheet.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Peltafen.Core.Textures;

public class TextureSprite
{
    const int Dim = 25;

    public TextureSprite(int size)
    {
        Size = size;
        _sprites.Add(new Image<Rgba32>(Dim * Size, Dim * Size));
    }

    public int Size { get; }

    private List<Image<Rgba32>> _sprites = new();
    /// <summary>
    /// Starts at -1 so the first Interlocked.Increment gives slot 0.
    /// </summary>
    private int _nextIndex = -1;
    private int _spriteCount = 1;
    private readonly object _spriteLock = new();

    public ITexture Add(Image<Rgba32> img)
    {
        
        var (spriteIndex, u, v) = GetNextIndex();

        var sheet = _sprites[spriteIndex];

        // Preprocess - crop the texture to 16x16 and scale
        using var preprocessed = img.Clone(ctx =>
        {
            // Larger images are cropped from the top-left to a square of the shorter side, so a
            // 16x256 image keeps its top 16x16 before scaling.
            if(img.Width > 16 || img.Height > 16) ctx.Crop(Math.Min(img.Width, img.Height), Math.Min(img.Width, img.Height));
            ctx.Resize(Size, Size, KnownResamplers.Lanczos8);
        });

        sheet.Mutate(ctx => { ctx.DrawImage(preprocessed, new Point(u, v), 1); });

        return new Texture(sheet, u, v, Size);
    }

    (int, int, int) GetNextIndex()
    {
        // Interlocked allows thread safety without a lock, and uses least CPU
        var i = Interlocked.Increment(ref _nextIndex);

        // With 625 slots per sheet and Size 16, slot 630 lands on sheet 1 at in-sheet slot 5,
        // giving u 0 and v 80.
        var spriteIndex = i / (Dim * Dim);
        EnsureSpriteAvailable(spriteIndex);

        
        var x = i % (Dim * Dim);
        var yy = x / Dim;
        var xx = x % Dim;

        var u = yy * Size;
        var v = xx * Size;
        return (spriteIndex, u, v);
    }

    void EnsureSpriteAvailable(int spriteIndex)
    {
        // The index is checked again inside the lock, and the loop adds every missing sheet up to
        // the requested index.
        if (spriteIndex < _spriteCount) return;

        lock (_spriteLock)
        {
            while (spriteIndex >= _spriteCount)
            {
                _sprites.Add(new Image<Rgba32>(Dim * Size, Dim * Size));
                _spriteCount++;
            }
        }
    }
}
