/*
 * Tracks, for each granularity×granularity cell of a pixel grid, how many of its pixels are still
 * unmarked. SetOccupied lowers a cell's count by one. IsOccupied reports a rectangle as occupied
 * only when every cell it overlaps has reached zero, so a rectangle that shares a cell with
 * unmarked pixels counts as free.
 */
using System.Buffers;
using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Core.BlockModelRender;

public class OccupationMap : IDisposable
{
    private readonly IMemoryOwner<ushort> _buffer;
    private readonly int _bufferWidth;
    private readonly int _bufferHeight;

    private readonly int _granularity;
    private readonly int _pixelWidth;
    private readonly int _pixelHeight;

    public OccupationMap(int pixelWidth, int pixelHeight, int granularity)
    {
        // Limiting granularity to 2..16 keeps a full cell's count at 256 or less, which fits the
        // ushort counters.
        if (granularity < 2 || granularity > 16)
            throw new InvalidOperationException();

        if (pixelWidth <= 0 || pixelHeight <= 0)
            throw new ArgumentOutOfRangeException();

        _granularity = granularity;
        _pixelWidth = pixelWidth;
        _pixelHeight = pixelHeight;

        _bufferWidth = (pixelWidth + _granularity - 1) / _granularity;
        _bufferHeight = (pixelHeight + _granularity - 1) / _granularity;

        _buffer = Allocator<ushort>.Shared.Allocate(_bufferWidth * _bufferHeight);

        var bufferSpan = _buffer.Memory.Span;
        // Edge cells start with only the pixels that lie inside the grid; width 20 at granularity
        // 8 gives three columns holding 8, 8 and 4 pixels.
        for (var bufferY = 0; bufferY < _bufferHeight; bufferY++)
        {
            var remainingRows = Math.Min(_granularity, _pixelHeight - bufferY * _granularity);

            for (var bufferX = 0; bufferX < _bufferWidth; bufferX++)
            {
                var remainingCols = Math.Min(_granularity, _pixelWidth - bufferX * _granularity);
                bufferSpan[bufferY * _bufferWidth + bufferX] = checked((ushort)(remainingCols * remainingRows));
            }
        }
    }

    public void Dispose()
    {
        _buffer.Dispose();
    }

    /// <summary>
    /// The counter is simply decremented, so each pixel must be marked at most once; marking the
    /// same pixel again counts as marking another pixel.
    /// </summary>
    public void SetOccupied(int pixelX, int pixelY)
    {
        var bufferX = pixelX / _granularity;
        var bufferY = pixelY / _granularity;

        if (bufferX < 0 || bufferX >= _bufferWidth ||
           bufferY < 0 || bufferY >= _bufferHeight)
        {
            throw new InvalidOperationException();
        }

        ref var bufferItem = ref _buffer.Memory.Span[bufferY * _bufferWidth + bufferX];
        bufferItem--;
    }

    public bool IsOccupied(IntRect destPixelRect)
    {
        var destLeftClamped = Math.Clamp(destPixelRect.Left, 0, _pixelWidth);
        var destTopClamped = Math.Clamp(destPixelRect.Top, 0, _pixelHeight);
        var destRightClamped = Math.Clamp(destPixelRect.Right, 0, _pixelWidth);
        var destBottomClamped = Math.Clamp(destPixelRect.Bottom, 0, _pixelHeight);
        // A rectangle with nothing left inside the grid after clamping counts as occupied, so
        // callers skip it.
        if (destLeftClamped >= destRightClamped ||
           destTopClamped >= destBottomClamped)
            return true;

        // Calculate overlapping buffer coordinates
        var bufferLeft = destLeftClamped / _granularity;
        var bufferTop = destTopClamped / _granularity;
        // Right and Bottom are exclusive, so the last pixel inside the rectangle decides the last
        // cell: a right edge of 17 at granularity 8 covers cells 0 to 2.
        var bufferRight = (destRightClamped - 1) / _granularity + 1;
        var bufferBottom = (destBottomClamped - 1) / _granularity + 1;

        var bufferSpan = _buffer.Memory.Span;
        for (var bufferY = bufferTop; bufferY < bufferBottom; bufferY++)
        {
            for (var bufferX = bufferLeft; bufferX < bufferRight; bufferX++)
            {
                var bufferItem = bufferSpan[bufferY * _bufferWidth + bufferX];
                if (bufferItem > 0)
                    return false;
            }
        }

        return true;
    }
}
