/*
 * Handles containers for a BSON reader over a span. Starting a document or array pushes the offset
 * of its terminating zero byte. Ending one requires the position to be exactly there and the byte
 * to be zero. Stack capacity is handled by EnsureStack before each push.
 */
namespace Peltafen.Level.DataSources.Hytale;

public ref partial struct BsonSpanReader
{
    public void ReadStartDocument()
    {
        // The top-level document has no type byte before it; only nested documents are checked
        // against Document.
        if (_depth > 0)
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
        if (_depth <= 0 || _pos != _stack[_depth - 1].End)
            throw new FormatException("Not at the end of the current container.");
        EnsureAvailable(1);
        if (_buffer[_pos++] != 0)
            throw new FormatException("Missing end-of-document marker.");
        // The container is popped only after its zero marker is verified.
        _depth--;
    }

    private void PushContainer(bool isArray)
    {
        EnsureStack();
        var start = _pos;
        var length = ReadInt32Raw(ref _pos);
        // The length covers itself and the terminator, so it is at least 5. End = start + length -
        // 1 is the terminator's offset, for example 10 + 20 - 1 = 29.
        if (length < 5 || (uint)(start + length) > (uint)_buffer.Length)
            throw new FormatException("Invalid document length.");
        _stack[_depth++] = new Container { End = start + length - 1, IsArray = isArray };
    }

    private ReadOnlySpan<byte> ReadCStringBytes()
    {
        var length = _buffer[_pos..].IndexOf((byte)0);
        if (length < 0)
            throw new FormatException("Unterminated element name.");
        var result = _buffer.Slice(_pos, length);
        _pos += length + 1;
        return result;
    }

    private void EnsureAvailable(int count)
    {
        if (count < 0 || (uint)(_pos + count) > (uint)_buffer.Length)
            throw new FormatException("Unexpected end of buffer.");
    }
}
