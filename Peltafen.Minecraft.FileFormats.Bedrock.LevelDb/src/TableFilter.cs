/*
 * Takes ownership of a filter block's memory and parses its trailer. The last byte is the base log
 * value, and the four bytes before it are a little-endian offset where the index array starts.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public class TableFilter : IDisposable
{
    public ReadOnlyMemory<byte> Data => _data.Memory;
    private readonly IMemoryOwner<byte> _data;

    private readonly int _baseLg;
    private readonly int _indexOffset;

    private readonly int _indexCount;

    public TableFilter(IMemoryOwner<byte> data)
    {
        _data = data;

        if (Data.Length < 5)
            throw new InvalidDataException("Invalid filter data (length < 5)");

        var span = Data.Span;

        _baseLg = span[^1];
        _indexOffset = BinaryPrimitives.ReadInt32LittleEndian(span[^(sizeof(int) + 1)..]);

        if (_indexOffset > Data.Length - 5)
            throw new InvalidDataException("Invalid filter data (IndexOffset > Length - 5)");

        // Index entries are four bytes each and lie between that offset and the 5-byte trailer. A
        // 25-byte block with offset 12 gives (25 - 5 - 12) / 4 = 2 entries.
        _indexCount = (Data.Length - 5 - _indexOffset) / 4;
    }

    public void Dispose()
    {
        _data.Dispose();
    }
}
