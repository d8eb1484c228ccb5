/*
 * Stores one lit or unlit bit per pixel in row-major order; pixel i sits in byte i/8 at bit i%8,
 * counted from the least significant bit.
 */
namespace Peltafen.Core.Isometric;

public class IsometricIlluminationMap
{
    private readonly Memory<byte> _buffer;
    private readonly int _height;

    public IsometricIlluminationMap(Memory<byte> buffer, int width, int height)
    {
        // Needs ceil(width*height/8) bytes; for example, 10x3 pixels needs 4.
        if (buffer.Length < (width*height+7)/8)
            throw new InvalidOperationException("Buffer is too small");

        _buffer = buffer;
        Width = width;
        _height = height;
    }

    public int Width { get; }

    public bool IsIlluminated(int x, int y) => (_buffer.Span[(y * Width + x) / 8] & (1 << ((y * Width + x) % 8))) != 0;

    public void SetIlluminated(int x, int y) => _buffer.Span[(y * Width + x) / 8] |= (byte)(1 << ((y * Width + x) % 8));
}
