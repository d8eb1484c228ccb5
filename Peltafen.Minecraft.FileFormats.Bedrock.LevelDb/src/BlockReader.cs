/*
 * Walks the entries of a sorted table block one at a time. Each Fetch rebuilds a prefix-compressed
 * key in a reused buffer and records where that entry's value lies, stopping at the restart point
 * table at the block's tail. Key, UserKey, SequenceNumber and Value describe only the most recent
 * Fetch. Value must not be read before the first successful Fetch, because the value offset starts
 * at -1.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;

namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;

public class BlockReader(ReadOnlyMemory<byte> blockData)
{
    /// <summary>
    /// Holds the current full key. Each entry stores only the bytes after the prefix it shares with
    /// the previous key, so this buffer's prefix carries over from one fetch to the next.
    /// </summary>
    private readonly byte[] _key = new byte[1024];
    private int _keyLength;
    private int _offset;
    private int _valueLength;
    private int _valueOffset = -1;

    /// <summary>
    /// The last four bytes hold the restart count, and the table of 4-byte offsets sits just before
    /// them. Example: a 200-byte block with count 3 gives 200 - 4 - 12 = 184.
    /// </summary>
    public int RestartPointTableOffset { get; } =
        blockData.Length - 4 - BinaryPrimitives.ReadInt32LittleEndian(blockData.Span.Slice(blockData.Length - 4)) * 4;

    public int RestartPointCount { get; } = BinaryPrimitives.ReadInt32LittleEndian(
        blockData.Span.Slice(blockData.Length - 4));

    public ReadOnlyMemory<byte> BlockData { get; } = blockData;

    public bool IsEnd => _offset >= RestartPointTableOffset;

    public ReadOnlyMemory<byte> Key => _key.AsMemory(0, _keyLength);
    /// <summary>
    /// UserKey drops the trailing 8 bytes, which SequenceNumber reads as one little-endian 64-bit
    /// value. For keys shorter than 8 bytes, both throw.
    /// </summary>
    public ReadOnlyMemory<byte> UserKey => _key.AsMemory(0, _keyLength - 8);
    public ReadOnlySpan<byte> KeySpan => _key.AsSpan(0, _keyLength);
    public ReadOnlySpan<byte> UserKeySpan => _key.AsSpan(0, _keyLength - 8);

    public long SequenceNumber => BinaryPrimitives.ReadInt64LittleEndian(KeySpan.Slice(_keyLength - 8));

    public ReadOnlyMemory<byte> Value => BlockData.Slice(_valueOffset, _valueLength);

    public bool Fetch()
    {
        if (IsEnd) return false;

        var reader = new SequenceReader<byte>(
            new ReadOnlySequence<byte>(BlockData.Slice(_offset, RestartPointTableOffset - _offset)));

        // The entry header holds three values in order: the shared prefix length, the count of new
        // key bytes that follow, and the value length.
        var sharedBytes = reader.ReadVarInt32();
        var untrimmedSize = reader.ReadVarInt32();
        var valueLength = reader.ReadVarInt32();

        // Shared bytes must come from the previous key. The first entry sees a key length of 0, so
        // it may share nothing.
        if (sharedBytes > _keyLength)
            throw new InvalidDataException("Shared byte count is larger than last key size");

        var keyLength = sharedBytes + untrimmedSize;
        if (keyLength > 1024)
            throw new InvalidDataException("Key size is too big");
        if (keyLength == 0)
            throw new InvalidDataException("Key size is zero");

        _keyLength = keyLength;

        // New bytes overwrite the buffer after the shared prefix. Leftover bytes from a longer
        // earlier key stay in the buffer but fall outside _keyLength.
        reader.UnreadSequence.Slice(0, untrimmedSize).CopyTo(_key.AsSpan(sharedBytes, untrimmedSize));
        reader.Advance(untrimmedSize);

        _valueLength = valueLength;
        // CurrentSpanIndex is relative to the slice that starts at _offset, so adding _offset
        // gives the position within the block. This holds because the sequence has a single
        // segment.
        _valueOffset = (int)reader.CurrentSpanIndex + _offset;

        _offset = _valueOffset + valueLength;

        return true;
    }
}
