/*
 * Walks a BSON byte buffer element by element, keeping a fixed stack of open containers, each
 * holding the offset of its terminating zero byte. Starting a document or array reads its int32
 * length and pushes that offset. ReadBsonType reports EndOfDocument once the position reaches it,
 * and ReadEndDocument then consumes the zero and pops. Reads must therefore follow the data
 * exactly: a type, then its value or nested start, and the end call after EndOfDocument. Element
 * names and binary payloads are returned as slices of the input, not copies.
 */
namespace Peltafen.Level.DataSources.Hytale;

public ref partial struct BsonMemoryReader
{
    /// <summary>Advance to the next element of the current container; EndOfDocument at its end.</summary>
    public BsonType ReadBsonType()
    {
        if (Depth <= 0)
            throw new InvalidOperationException("Not inside a document/array.");

        // End is the offset of the trailing zero byte, so reaching it means the elements are
        // exhausted. Being past it means an earlier read overran the container.
        if (_pos >= _stack[Depth - 1].End)
        {
            if (_pos != _stack[Depth - 1].End)
                throw new FormatException("Read past end of container.");
            CurrentBsonType = BsonType.EndOfDocument;
            _currentName = default;
            return CurrentBsonType;
        }

        EnsureAvailable(1);
        CurrentBsonType = (BsonType)_buffer[_pos++];
        // A zero type byte before End means the declared length and the contents disagree.
        if (CurrentBsonType == BsonType.EndOfDocument)
            throw new FormatException("Unexpected end-of-document marker inside elements list.");

        // The name is kept as a span into the buffer, not decoded into a string.
        _currentName = ReadCStringBytes();
        return CurrentBsonType;
    }

    public void ReadStartDocument()
    {
        // At depth 0 this is the top-level document, which has no type byte before it. Nested
        // documents must follow a Document element.
        if (Depth > 0)
            ExpectType(BsonType.Document);
        PushContainer(false);
    }

    public void ReadStartArray()
    {
        ExpectType(BsonType.Array);
        PushContainer(true);
    }

    public void ReadEndDocument()
    {
        if (Depth <= 0 || _pos != _stack[Depth - 1].End)
            throw new FormatException("Not at the end of the current container.");
        EnsureAvailable(1);
        if (_buffer[_pos++] != 0)
            throw new FormatException("Missing end-of-document marker.");
        // Depth drops only after the zero marker is checked, so a failure leaves the container
        // open.
        Depth--;
    }

    /// <summary>Reads a Binary value; returns its bytes as a slice of the input.</summary>
    public ReadOnlyMemory<byte> ReadBytes(out BsonBinarySubtype subtype)
    {
        ExpectType(BsonType.Binary);
        var size = ReadInt32Raw(ref _pos);
        EnsureAvailable(1);
        subtype = (BsonBinarySubtype)_buffer[_pos++];
        // The old binary subtype stores a second length inside the payload, and that inner length
        // replaces the outer one. For example, outer 12 and inner 8 read 8 bytes.
        if (subtype == BsonBinarySubtype.BinaryOld)
            size = ReadInt32Raw(ref _pos);
        EnsureAvailable(size);
        var result = _bufferMem.Slice(_pos, size);
        _pos += size;
        return result;
    }

    private void PushContainer(bool isArray)
    {
        // The stack is a fixed buffer given to the reader, so nesting deeper than its length
        // throws.
        if ((uint)Depth >= (uint)_stack.Length)
            throw new InvalidOperationException("Container stack exhausted. Provide a larger stack buffer.");
        var start = _pos;
        var length = ReadInt32Raw(ref _pos);
        // The smallest document is 5 bytes: the length field plus the terminator. For start 10 and
        // length 20, End is 29, the offset of the terminator. The uint cast makes a negative sum
        // fail the bounds test too.
        if (length < 5 || (uint)(start + length) > (uint)_buffer.Length)
            throw new FormatException("Invalid document length.");
        _stack[Depth++] = new Container { End = start + length - 1, IsArray = isArray };
    }

    private ReadOnlySpan<byte> ReadCStringBytes()
    {
        // The terminator is searched to the end of the buffer, not just to the container end.
        var length = _buffer[_pos..].IndexOf((byte)0);
        if (length < 0)
            throw new FormatException("Unterminated element name.");
        var result = _buffer.Slice(_pos, length);
        _pos += length + 1;
        return result;
    }

    private void EnsureAvailable(int count)
    {
        // The uint cast turns a sum that overflows to a negative value into a large one, so it
        // fails the check.
        if (count < 0 || (uint)(_pos + count) > (uint)_buffer.Length)
            throw new FormatException("Unexpected end of buffer.");
    }
}
