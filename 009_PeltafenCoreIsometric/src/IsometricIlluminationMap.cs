namespace Peltafen.Core.Isometric;

public class IsometricIlluminationMap
{
    private readonly Memory<byte> _buffer;
    private readonly int _height;

    public IsometricIlluminationMap(Memory<byte> buffer, int width, int height)
    {
        if (buffer.Length < (width*height+7)/8)
            throw new InvalidOperationException("Buffer is too small");

        _buffer = buffer;
        Width = width;
        _height = height;
    }

    public int Width { get; }
}
