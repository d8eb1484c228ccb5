/*
 * Packs images into large square sheets of fixed-size slots, giving each added image the next free
 * slot. Add reserves a slot through GetNextIndex, which adds sheets through EnsureSpriteAvailable
 * when the slot falls past the last sheet. Add then scales the image to Size by Size and draws it
 * into that sheet. The returned block image refers to the shared sheet at the slot's pixel offset.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Peltafen.Core.Textures;

public class BlockImageSprite
{
    /// <summary>
    /// Each sheet is a grid of Dim by Dim slots, that is 25 × 25 = 625 slots, each Size pixels
    /// square.
    /// </summary>
    private const int Dim = 16 * 1 + 9;
    private List<Image<Rgba32>> _sprites = [];
    private int _nextIndex = -1;
    private int _spriteCount = 1;
    private readonly object _spriteLock = new();

    public BlockImageSprite(int size)
    {
        Size = size;
        _sprites.Add(new Image<Rgba32>(Dim * Size, Dim * Size));
    }

    public int Size { get; }

    public IBlockImage Add(Image<Rgba32> img)
    {
        var ci = GetNextIndex();
        var spriteIndex = ci.spriteIndex;
        var u = ci.u;
        var v = ci.v;
        var sprite = _sprites[spriteIndex];
        // Images narrower or shorter than 16 pixels are first stretched to 16 on that side.
        // Non-square images that started at least 16 wide are cropped to a square of the shorter
        // side. Nearest-neighbour resampling then scales the result to the slot size.
        using var resize = img.Clone(ctx =>
        {
            if (img.Width < 16)
            {
                ctx.Resize(16, img.Height);
            }
            if (img.Height < 16)
            {
                ctx.Resize(img.Width, 16);
            }
            if (img.Width >= 16 && img.Height != img.Width)
            {
                var current = ctx.GetCurrentSize();
                var frame = Math.Min(current.Width, current.Height);
                ctx.Crop(frame, frame);
            }
            ctx.Resize(Size, Size, KnownResamplers.NearestNeighbor);
        });
        sprite.Mutate(ctx =>
        {
            ctx.DrawImage(resize, new Point(u, v), 1.0f);
        });
        return new BlockImage(image: sprite, u, v, Size);
    }

    private (int spriteIndex, int u, int v) GetNextIndex()
    {
        // The counter starts at -1, so the first slot is 0. For index 630: sheet 630 / 625 = 1, nn
        // = 5, u = 0, v = 5, giving pixel offset (0, 5 × Size).
        var index = Interlocked.Increment(ref _nextIndex);
        var spriteIndex = index / (Dim * Dim);
        EnsureSpriteAvailable(spriteIndex);
        var nn = index % (Dim * Dim);
        var uv = nn / Dim;
        var u = uv % Dim;
        var v = nn % Dim;
        return (spriteIndex, u * Size, v * Size);
    }

    private void EnsureSpriteAvailable(int spriteIndex)
    {
        // The check outside the lock skips locking in the common case. The while loop inside the
        // lock adds every missing sheet up to the requested index.
        if (spriteIndex < _spriteCount)
            return;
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
