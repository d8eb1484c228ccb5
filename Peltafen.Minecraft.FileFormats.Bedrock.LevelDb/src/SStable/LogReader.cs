/*
 * Reads the stream one 32 KiB block at a time into a single buffer and returns each whole record
 * as a stream. Full fragments are copied out directly. First, Middle and Last fragments are
 * gathered into a pending stream. A header with zero type and zero length counts as padding and
 * skips the rest of its block. Reading ends with false at end of stream, or when a fragment runs
 * past its block.
 */
namespace Peltafen.Minecraft.FileFormats.Bedrock.LevelDb.SStable;

/// <summary>
/// Reads the records of a LevelDB log file (write-ahead log or MANIFEST): 32 KiB blocks of fragments,
/// each with a 7-byte header (checksum, length, type), joined into whole records.
/// </summary>
public class LogReader : IDisposable
{
    public const int BlockSize = 32768;
    private const int HeaderSize = 7;
    private const byte Full = 1, First = 2, Middle = 3, Last = 4;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly byte[] _block = new byte[BlockSize];
    private int _blockLength;
    private int _position;

    public LogReader(Stream stream, bool leaveOpen)
    {
        _stream = stream;
        _leaveOpen = leaveOpen;
    }

    public bool GetNext(out Stream? record)
    {
        record = null;
        MemoryStream? pending = null;
        while (true)
        {
            // Fewer than 7 bytes left cannot hold a header, so the next block is read.
            if (_blockLength - _position < HeaderSize && !ReadBlock())
                return false;

            // Bytes 0–3 hold the checksum and are skipped. The length is little-endian in bytes
            // 4–5: for example, 0x10 0x01 gives 272.
            var length = _block[_position + 4] | (_block[_position + 5] << 8);
            var type = _block[_position + 6];
            var start = _position + HeaderSize;
            if (type == 0 && length == 0)
            {
                _position = _blockLength;
                continue;
            }
            // A fragment that runs past the data in the block ends reading.
            if (start + length > _blockLength)
                return false;
            _position = start + length;

            // Middle or Last without an earlier First, and unknown types, match no case and are
            // skipped.
            switch (type)
            {
                case Full:
                    record = new MemoryStream(_block.AsSpan(start, length).ToArray());
                    return true;
                case First:
                    pending = new MemoryStream();
                    pending.Write(_block, start, length);
                    break;
                case Middle when pending != null:
                    pending.Write(_block, start, length);
                    break;
                case Last when pending != null:
                    pending.Write(_block, start, length);
                    pending.Position = 0;
                    record = pending;
                    return true;
            }
        }
    }

    private bool ReadBlock()
    {
        // With throwOnEndOfStream false, ReadAtLeast returns fewer bytes only at end of stream, so
        // a short block is the last one.
        _blockLength = _stream.ReadAtLeast(_block, BlockSize, false);
        _position = 0;
        return _blockLength >= HeaderSize;
    }

    public void Dispose()
    {
        if (!_leaveOpen)
            _stream.Dispose();
    }
}
