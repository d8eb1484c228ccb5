/*
 * Reads a BSON document sequentially from a byte span, keeping the open containers in a
 * caller-supplied stack of frames. A caller enters a document or array, calls ReadBsonType until
 * it returns EndOfDocument, and checks ReadName for each element. It then reads the value with a
 * typed reader or passes over it with SkipValue, and finally calls the matching end method. Typed
 * readers check the type recorded by the last ReadBsonType. Each frame stores where its
 * container's terminator sits.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.Registry;
using Peltafen.Level.Registry.Biomes;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt;
using IBlockState = Peltafen.Level.Abstractions.BlockRegistry.IBlockState;

namespace Peltafen.Level.DataSources.Hytale;

/// <summary>
/// Zero-allocation, forward-only BSON reader over spans.
/// </summary>
public ref partial struct BsonSpanReader(ReadOnlySpan<byte> bsonDocument, Span<BsonSpanReader.Container> containerStack)
{
    // --- fields -------------------------------------------------------------
    private readonly ReadOnlySpan<byte> _buffer = bsonDocument;
    private int _pos;
    /// <summary>
    /// Caller-owned frames for open containers; its length caps the nesting depth, which
    /// EnsureStack checks.
    /// </summary>
    private Span<Container> _stack = containerStack;
    private int _depth;
    private BsonType _currentType;
    private ReadOnlySpan<byte> _currentName;

    // Public read-only API ---------------------------------------------------
    public int Position => _pos;
    public int Depth => _depth;
    public BsonType CurrentBsonType => _currentType;

    /// <summary>Returns the element name of the last element read by ReadBsonType() as raw UTF-8 bytes.
    /// Valid only until the next read call. Use .SequenceEqual to compare.</summary>
    public readonly ReadOnlySpan<byte> ReadName() => _currentName;

    // --- container API ------------------------------------------------------
    /// <summary>Advance to next element within current container. Handles end-of-document.</summary>
    public BsonType ReadBsonType()
    {
        // Elements can only be iterated inside an entered document or array, so a call before any
        // start call is rejected.
        if (_depth <= 0)
        {
            throw new InvalidOperationException("Not inside a document/array.");
        }

        ref var container = ref _stack[_depth - 1];
        // Reaching the frame's End means the terminator byte is next, and the position is left on
        // it so the end call can consume it. Landing beyond End means a value ran past the length
        // its container declared.
        if (_pos >= container.End)
        {
            // Expect explicit terminator
            if (_pos != container.End)
            {
                throw new FormatException("Read past end of container.");
            }

            _currentType = BsonType.EndOfDocument;
            _currentName = default;
            // Terminator will be consumed by ReadEndX()
            return _currentType;
        }

        EnsureAvailable(1);
        // The first byte of each element is its type tag; an end marker before End contradicts the
        // container's length and is rejected.
        _currentType = (BsonType)_buffer[_pos++];
        if (_currentType == BsonType.EndOfDocument)
        {
            throw new FormatException("Unexpected end-of-document marker inside elements list.");
        }

        _currentName = ReadCStringBytes();
        return _currentType;
    }

    public void ReadEndArray() => ReadEndDocument();

    // --- primitive readers --------------------------------------------------
    public int ReadInt32()
    {
        ExpectType(BsonType.Int32);
        return ReadInt32Raw(ref _pos);
    }

    public bool ReadBoolean()
    {
        ExpectType(BsonType.Boolean);
        EnsureAvailable(1);
        // BSON stores a boolean as one byte that must be 0 or 1; any other byte is a format error.
        var b = _buffer[_pos++];
        if (b > 1)
        {
            throw new FormatException("Invalid boolean value.");
        }

        return b == 1;
    }

    public void ReadNull()
    {
        ExpectType(BsonType.Null);
        // No data to read
    }

    /// <summary>Skips over the current value without decoding; useful for unneeded fields.</summary>
    public void SkipValue()
    {
        // Fixed-size values are passed over by adding their byte width to the position, and
        // variable-size ones read their length prefix first. Documents and arrays are entered and
        // walked element by element, recursing through this method.
        switch (_currentType)
        {
            case BsonType.Double:
                _pos += 8;
                break;

            case BsonType.Boolean:
                _pos += 1;
                break;

            case BsonType.Null:
                break;

            case BsonType.Int32:
                _pos += 4;
                break;

            case BsonType.Int64:
                _pos += 8;
                break;

            case BsonType.DateTime:
                _pos += 8;
                break;

            case BsonType.ObjectId:
                _pos += 12;
                break;

            case BsonType.String:
            {
                // A BSON string's int32 length already counts its trailing null byte, so skipping
                // that many bytes reaches the next element.
                var len = ReadInt32Raw(ref _pos);
                EnsureAvailable(len);
                _pos += len;
                break;
            }
            case BsonType.Binary:
            {
                // The int32 size covers only the payload after the subtype byte. The old binary
                // subtype nests a second int32 length inside that payload, so it is read and 4 is
                // taken off: a size of 10 leaves 6 bytes to skip.
                var size = ReadInt32Raw(ref _pos);
                EnsureAvailable(1);
                var subType = _buffer[_pos++];
                if ((BsonBinarySubtype)subType == BsonBinarySubtype.BinaryOld)
                {
                    _ = ReadInt32Raw(ref _pos);
                    size -= 4;
                }

                EnsureAvailable(size);
                _pos += size;
                break;
            }
            case BsonType.Document:
            {
                // The nested document is walked with the normal container calls, so its end is
                // found through its own frame and its depth counts against the stack buffer.
                ReadStartDocument();
                SkipToEndOfCurrentContainer();
                ReadEndDocument();
                break;
            }
            case BsonType.Array:
            {
                ReadStartArray();
                SkipToEndOfCurrentContainer();
                ReadEndArray();
                break;
            }
            default:
                throw new NotSupportedException($"SkipValue: BSON type {_currentType} not supported.");
        }
    }

    // --- internal helpers ---------------------------------------------------
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SkipToEndOfCurrentContainer()
    {
        while (true)
        {
            var t = ReadBsonType();
            if (t == BsonType.EndOfDocument)
            {
                break;
            }

            SkipValue();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ExpectType(BsonType expected)
    {
        // Typed readers rely on ReadBsonType having recorded the element's type, so a mismatched
        // or missing call fails before any byte is consumed.
        if (_currentType != expected)
        {
            throw new InvalidOperationException($"Expected {expected}, but current type is {_currentType}. Call ReadBsonType() first.");
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ReadInt32Raw(ref int pos, ReadOnlySpan<byte> buffer)
    {
        // Comparing as unsigned also rejects a negative or overflowed position: with Length 10,
        // pos 7 gives 11 and throws, while pos 6 reads bytes 6 to 9.
        if ((uint)(pos + 4) > (uint)buffer.Length)
        {
            throw new FormatException("Unexpected end of buffer.");
        }

        var val = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(pos, 4));
        pos += 4;
        return val;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int ReadInt32Raw(ref int pos)
    {
        return ReadInt32Raw(ref pos, _buffer);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void EnsureStack()
    {
        if ((uint)_depth >= (uint)_stack.Length)
        {
            throw new InvalidOperationException("Container stack exhausted. Provide a larger stack buffer.");
        }
    }

    public struct Container
    {
        /// <summary>
        /// ReadBsonType reports EndOfDocument when the position equals this offset and raises a
        /// format error once the position passes it.
        /// </summary>
        public int End;      // Absolute position in byte stream where this document ends
        public bool IsArray; // True if this is an array
    }
}
