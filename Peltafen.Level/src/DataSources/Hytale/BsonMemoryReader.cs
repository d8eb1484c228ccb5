/*
 * Reads a subset of BSON straight out of an in-memory buffer by advancing a single cursor (_pos)
 * over little-endian fields. A caller-supplied span of Container entries holds, for each open
 * document or array, the offset where it ends and whether it is an array; Depth is kept alongside
 * it. Typed reads such as ReadInt32 or ReadBoolean succeed only when CurrentBsonType, which
 * ReadBsonType sets, matches the requested type. SkipValue uses the same current type to step over
 * a value of any supported kind and recurses through nested containers.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace Peltafen.Level.DataSources.Hytale;

// Extremely Specialized high-performance raw buffer MemoryReader for a BSON subset
public ref partial struct BsonMemoryReader
{
    private readonly ReadOnlySpan<byte> _buffer;
    private readonly ReadOnlyMemory<byte> _bufferMem;
    private int _pos;

    /// <summary>
    /// One entry per open container: End is the buffer offset where that container finishes, and
    /// IsArray tells arrays apart from documents.
    /// </summary>
    public struct Container
    {
        public int End;
        public bool IsArray;
    }

    /// <summary>
    /// Storage for Container entries comes from the caller, so the nesting state lives outside this
    /// ref struct.
    /// </summary>
    private readonly Span<Container> _stack;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public BsonMemoryReader(ReadOnlyMemory<byte> bsonDocument, Span<Container> containerStack)
    {
        _bufferMem = bsonDocument;
        _buffer = bsonDocument.Span;
        _pos = 0;
        _stack = containerStack;
        Depth = 0;
        // The type starts as EndOfDocument until the first element type is read, so any typed read
        // before that throws InvalidOperationException.
        CurrentBsonType = BsonType.EndOfDocument;
        _currentName = [];
    }

    public int Position => _pos;

    public int Depth { get; private set; }

    public BsonType CurrentBsonType { get; private set; }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int ReadInt32Raw(ref int pos, ReadOnlySpan<byte> buffer)
    {
        // The unsigned comparison also rejects a negative or overflowing pos + 4. With pos at
        // int.MaxValue - 1 the sum wraps negative, becomes a huge uint and throws FormatException
        // instead of slicing out of range.
        if ((uint)(pos + 4) > (uint)buffer.Length) throw new FormatException("Unexpected end of buffer.");
        var val = BinaryPrimitives.ReadInt32LittleEndian(buffer.Slice(pos, 4));
        pos += 4;
        return val;
    }


    public bool ReadBoolean()
    {
        ExpectType(BsonType.Boolean);
        EnsureAvailable(1);
        var b = _buffer[_pos++];
        // Only the bytes 0 and 1 are accepted; any other byte means the document is malformed.
        if (b > 1) throw new FormatException("Invalid boolean value.");
        return b != 0;
    }

    public void ReadEndArray()
    {
        // BSON encodes arrays as documents, so closing an array is the same step as closing a
        // document.
        ReadEndDocument();
    }


    public int ReadInt32()
    {
        ExpectType(BsonType.Int32);
        return ReadInt32Raw(ref _pos);
    }

    ReadOnlySpan<byte> _currentName;
    /// <summary>
    /// Returns the name span recorded for the current element without copying it; the span is empty
    /// until a name has been recorded.
    /// </summary>
    public ReadOnlySpan<byte> ReadName()
    {
        return _currentName;
    }

    public void ReadNull()
    {
        ExpectType(BsonType.Null);
    }

    /// <summary>
    /// Advances past the current value according to CurrentBsonType. Fixed-width types move the
    /// cursor by their byte size, while strings and binaries first read a length prefix and check
    /// it against the remaining buffer.
    /// </summary>
    public void SkipValue()
    {
        switch (CurrentBsonType)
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
                // A BSON string length counts the trailing zero byte, so skipping len bytes also
                // consumes the terminator.
                var len = ReadInt32Raw(ref _pos);
                EnsureAvailable(len);
                _pos += len;
                break;
            case BsonType.Binary:
                var length = ReadInt32Raw(ref _pos);
                EnsureAvailable(1);
                var sub = _buffer[_pos++];
                // The old binary subtype carries a second int32 length inside the data. It is read
                // here and taken off the outer length, so an outer length of 10 leaves 6 payload
                // bytes to skip.
                if ((BsonBinarySubtype)sub == BsonBinarySubtype.BinaryOld) { ReadInt32Raw(ref _pos); length -= 4; }
                EnsureAvailable(length);
                _pos += length;
                break;
            case BsonType.Document:
                // A nested container is entered, drained element by element through SkipValue and
                // then closed, which keeps the container stack balanced.
                ReadStartDocument();
                SkipToEndOfCurrentContainer();
                ReadEndDocument();
                break;
            case BsonType.Array:
                ReadStartArray();
                SkipToEndOfCurrentContainer();
                ReadEndArray();
                break;
            default:
                // Types without a known width cannot be skipped, so reading stops here.
                throw new NotSupportedException($"SkipValue: BSON type {CurrentBsonType} not supported.");
        }
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void ExpectType(BsonType expected)
    {
        if (CurrentBsonType != expected)
            throw new InvalidOperationException(
                $"Expected {expected}, but current type is {CurrentBsonType}. Call ReadBsonType() first.");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int ReadInt32Raw(ref int pos)
    {
        return ReadInt32Raw(ref pos, _buffer);
    }

    /// <summary>
    /// Reads element types until the end-of-document marker and skips each value; for a nested
    /// value this recurses back through SkipValue.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SkipToEndOfCurrentContainer()
    {
        while (ReadBsonType() != BsonType.EndOfDocument) SkipValue();
    }
}
