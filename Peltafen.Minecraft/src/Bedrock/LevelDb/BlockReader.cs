/*
 * Walks the entries of one LevelDB-style table block held in memory. The constructor reads the
 * 4-byte restart count at the end of the block and locates the restart table just before it.
 * MoveToRestartPoint clears the key state, so the next entry must share no bytes with a previous
 * key. Each Fetch then decodes one entry, rebuilds its key into the reusable _key buffer from the
 * prefix it shares with the previous key, and records where its value lies in Data. Key, UserKey,
 * SequenceNumber and Value describe only the most recently fetched entry.
 */
namespace Peltafen.Minecraft.Bedrock.LevelDb
{
    using System;
    using System.Buffers;
    using System.Buffers.Binary;
    using System.IO;
    using Microsoft.Extensions.ObjectPool;

    public class BlockReader
    {
        private const int MaxKeyLength = 128;

        private readonly byte[] _key = new byte[MaxKeyLength];
        private int _keyLength;
        private int _offset;
        private int _valueLength;
        private int _valueOffset = -1;

        public BlockReader(ReadOnlyMemory<byte> data)
        {
            Data = data;
            var dataSpan = Data.Span;
            // This always evaluates to 4, so the slice below reads the last four bytes of the
            // block.
            var restartPointCountLength = dataSpan.Length - (Data.Length - 4);
            RestartPointCount = BinaryPrimitives.ReadInt32LittleEndian(dataSpan[^restartPointCountLength..]);
            // For example, a 100-byte block with 3 restarts has its table starting at 100 - 4 - 12
            // = 84; entries end there.
            RestartPointTableOffset = Data.Length - 4 - (RestartPointCount * 4);
        }

        public int RestartPointTableOffset { get; }
        public int RestartPointCount { get; }
        public ReadOnlyMemory<byte> Data { get; }
        public bool IsEnd => _offset >= RestartPointTableOffset;
        public ReadOnlyMemory<byte> Key => _key[.._keyLength];
        /// <summary>
        /// Assumes the key is at least 8 bytes long; these trailing 8 bytes are what SequenceNumber
        /// reads.
        /// </summary>
        public ReadOnlyMemory<byte> UserKey => _key[..(_keyLength - 8)];
        public long SequenceNumber => BinaryPrimitives.ReadInt64LittleEndian(_key[(_keyLength - 8)..]);
        public ReadOnlyMemory<byte> Value => Data.Slice(_valueOffset, _valueLength);

        public int GetRestartPointOffset(int index)
        {
            if (index >= RestartPointCount || index < 0)
                throw new IndexOutOfRangeException(nameof(index));

            var dataSpan = Data.Span;
            var pointer = RestartPointTableOffset + (index * 4);
            // Indexing from the end by Length - pointer is the same as slicing from pointer, so
            // this reads entry index of the table.
            var dataSpanSlice = dataSpan.Length - pointer;
            return BinaryPrimitives.ReadInt32LittleEndian(dataSpan[^dataSpanSlice..]);
        }

        public void MoveToRestartPoint(int index)
        {
            _offset = GetRestartPointOffset(index);
            _keyLength = 0;
            _valueOffset = -1;
            _valueLength = 0;
        }

        public bool Fetch()
        {
            if (IsEnd)
                return false;

            // The slice stops at the restart table, so the varint reads cannot run into it.
            var reader = new SequenceReader<byte>(new(Data[_offset..RestartPointTableOffset]));

            // https://github.com/google/leveldb/blob/c784d63474ccb0f96836e53f6acc7af1ef6b8eb0/table/block.cc#L110

            var sharedByteCount = reader.ReadVarInt32();
            var nonSharedByteCount = reader.ReadVarInt32();
            var valueLength = reader.ReadVarInt32();
            if (sharedByteCount > _keyLength)
                throw new InvalidDataException("Shared byte count is larger than last key size");

            var keyLength = sharedByteCount + nonSharedByteCount;
            if (keyLength > MaxKeyLength)
                throw new InvalidDataException("Key size is too big");
            if (keyLength == 0)
                throw new InvalidDataException("Key size is zero");

            _keyLength = keyLength;
            // The shared prefix is already in _key from the previous entry; only the non-shared
            // tail is copied after it.
            reader.UnreadSequence.Slice(0, nonSharedByteCount).CopyTo(_key.AsSpan(sharedByteCount, nonSharedByteCount));
            reader.Advance(nonSharedByteCount);

            _valueLength = valueLength;
            // CurrentSpanIndex is relative to the slice, so adding _offset makes it relative to
            // the whole block; this relies on the sequence being a single segment.
            _valueOffset = (int) reader.CurrentSpanIndex + _offset;
            // The next entry starts right after this value.
            _offset = (int) _valueOffset + valueLength;
            return true;
        }
    }
}
