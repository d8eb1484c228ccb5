/*
 * Keeps one illuminated flag per pixel of a Width×Height grid, packed row by row, eight pixels to
 * a byte, lowest bit first. The map owns its buffer and disposes it.
 */
using System.Buffers;
using Peltafen.Allocation;

namespace Peltafen.Core.BlockModelRender;

public class IsometricShadowMap : IDisposable
{
    private readonly IMemoryOwner<byte> _buffer;

    /// <summary>
    /// Rounds the bit count up to whole bytes, so 10×3 = 30 bits needs 4 bytes, then clears them so
    /// every pixel starts unlit; a buffer passed to the other constructor is used as it is.
    /// </summary>
    public IsometricShadowMap(int width, int height)
        : this(Allocator<byte>.Shared.Allocate((width * height + 7) / 8), width, height)
    {
        _buffer.Memory.Span.Clear();
    }

    public IsometricShadowMap(IMemoryOwner<byte> buffer, int width, int height)
    {
        if (buffer.Memory.Length < (width * height + 7) / 8)
            throw new InvalidOperationException("Buffer is too small");
        _buffer = buffer;
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }

    public bool IsIlluminated(int x, int y)
    {
        var bitIndex = y * Width + x;
        var byteIndex = bitIndex / 8;
        var bitOffset = bitIndex % 8;

        return (_buffer.Memory.Span[byteIndex] & (1 << bitOffset)) != 0;
    }

    public void SetIlluminated(int x, int y)
    {
        var bitIndex = y * Width + x;
        var byteIndex = bitIndex / 8;
        var bitOffset = bitIndex % 8;

        _buffer.Memory.Span[byteIndex] |= (byte)(1 << bitOffset);
    }

    public void Dispose()
    {
        _buffer.Dispose();
    }
}
