using System.Buffers;
using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Core.Isometric;

/// <summary>
/// Tracks occupied pixels on a coarse grid of cells, each cell holding the number
/// of its pixels that are still free.
/// </summary>
public class OccupationMap : IDisposable
{
    private readonly IMemoryOwner<ushort> _buffer;
    private readonly int _bufferWidth;
    private readonly int _bufferHeight;
    private readonly int _granularity;
    private readonly int _pixelWidth;
    private readonly int _pixelHeight;

    /// <param name="width">Width of the map in pixels (> 0).</param>
    /// <param name="height">Height of the map in pixels (> 0).</param>
    /// <param name="granularity">Size of each cell in pixels (2 to 16).</param>
    public OccupationMap(int width, int height, int granularity)
    {
        // A full cell holds at most 16*16 = 256 pixels, so counts fit in a ushort.
        if (granularity is < 2 or > 16) throw new InvalidOperationException();
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException();

        _granularity = granularity;
        _pixelWidth = width;
        _pixelHeight = height;
        // Ceiling division. A width of 10 at granularity 4 gives 3 cells, and the last cell spans
        // 2 pixels.
        _bufferWidth = (width + _granularity - 1) / _granularity;
        _bufferHeight = (height + _granularity - 1) / _granularity;
        _buffer = Allocator<ushort>.Shared.Allocate(_bufferWidth * _bufferHeight);
        var span = _buffer.Memory.Span;

        // Each cell starts with its pixel count, clipped at the map edges.
        for (var cy = 0; cy < _bufferHeight; cy++)
        {
            var ph = Math.Min(_granularity, _pixelHeight - cy * _granularity);

            for (var cx = 0; cx < _bufferWidth; cx++)
            {
                // Same edge clipping: with width 10 and granularity 4, cx = 2 gives pw = min(4, 2)
                // = 2.
                var pw = Math.Min(_granularity, _pixelWidth - cx * _granularity);
                span[cy * _bufferWidth + cx] = checked((ushort)(pw * ph));
            }
        }
    }

    public void Dispose()
    {
        _buffer.Dispose();
    }

    /// <summary>
    /// Marks the pixel <paramref name="x"/>,<paramref name="y"/> as occupied.
    /// </summary>
    /// <exception cref="InvalidOperationException">The pixel is outside the map.</exception>
    public void SetOccupied(int x, int y)
    {
        var cellX = x / _granularity;
        var cellY = y / _granularity;
        // Only cell indices are checked. The unsigned cast turns negative indices into large
        // values, so one comparison rejects both sides.
        if ((uint)cellX >= (uint)_bufferWidth || (uint)cellY >= (uint)_bufferHeight)
            throw new InvalidOperationException();

        ref var info = ref _buffer.Memory.Span[cellY * _bufferWidth + cellX];
        // Not idempotent: marking the same pixel again lowers the count again.
        info--;
    }

    /// <summary>
    /// Returns <see langword="true"/> if no cell touched by <paramref name="rect"/> has
    /// a free pixel.  A rectangle lying entirely outside the map counts as occupied.
    /// </summary>
    public bool IsOccupied(IntRect rect)
    {
        // Clip the rectangle to the map.
        var minX = Math.Clamp(rect.Left, 0, _pixelWidth);
        var minY = Math.Clamp(rect.Top, 0, _pixelHeight);
        var maxX = Math.Clamp(rect.Right, 0, _pixelWidth);
        var maxY = Math.Clamp(rect.Bottom, 0, _pixelHeight);

        // Empty rectangles, or ones lying wholly outside the map, count as occupied.
        if (minX >= maxX || minY >= maxY) return true;

        var x0 = minX / _granularity;
        var y0 = minY / _granularity;
        // Right and Bottom are exclusive. With maxX 9 and granularity 4, x1 = 8/4 + 1 = 3, which
        // covers cells 0 to 2.
        var x1 = (maxX - 1) / _granularity + 1;
        var y1 = (maxY - 1) / _granularity + 1;

        var bufferSpan = _buffer.Memory.Span;

        for (var cy = y0; cy < y1; cy++)
        {
            for (var cx = x0; cx < x1; cx++)
            {
                // The test is per cell. A free pixel anywhere in a touched cell makes the
                // rectangle count as free, even if that pixel lies outside the rectangle.
                if (bufferSpan[cy * _bufferWidth + cx] > 0)
                    return false;
            }
        }

        return true;
    }
}
