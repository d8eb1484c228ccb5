/*
 * Reads one region's chunks from an indexed storage file that holds a 32-byte header, a big-endian
 * table of 4-byte first-segment numbers with one entry per blob, and a data area of fixed-size
 * segments. OpenRead checks the header and loads the table into memory. GetChunkAsync or ReadBlob
 * then turns a chunk or blob index into a segment position, reads an 8-byte length header there,
 * and decompresses the Zstandard payload that follows into a pooled buffer. A table entry of 0
 * means the blob is absent. All reads go through RandomAccess at absolute offsets on one handle,
 * so they do not depend on the stream's position.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Peltafen.Allocation;
using Peltafen.Geometry;
using ZstdSharp;

namespace Peltafen.Hytale;

public class HytaleIndexedStorageFile: IDisposable
{
    public static readonly byte[] MagicBytes = Encoding.UTF8.GetBytes("HytaleIndexedStorage");
    
    private readonly FileStream _stream;
    private readonly SafeFileHandle _handle;
    /// <summary>
    /// Indexed by blob; each value is a 1-based segment number, and 0 marks a blob with no data.
    /// </summary>
    private readonly int[] _firstSegmentByBlob;
    private readonly int _version;
    private readonly string _filePath;

    private HytaleIndexedStorageFile(string path, FileStream stream, int version,
        int blobCount, int segmentSize, int[] firstSegmentByBlob, RegionPoint regionLocation)
    {
        RegionLocation = regionLocation;
        _filePath = path;
        _stream = stream;
        _handle = stream.SafeFileHandle;
        _version = version;
        BlobCount = blobCount;
        SegmentSize = segmentSize;
        _firstSegmentByBlob = firstSegmentByBlob;
    }

    public int BlobCount { get; }
    public int SegmentSize { get; }
    public RegionPoint RegionLocation { get; set; }

    public static async Task<HytaleIndexedStorageFile> OpenRead(string path, RegionPoint regionLocation)
    {
        var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            options: FileOptions.Asynchronous);


        try
        {
            // 32-byte header
            var header = Allocator<byte>.Shared.Allocate(32);
            // The header holds the 20 magic bytes at 0, then the version at 20, the blob count at
            // 24 and the segment size at 28, all big-endian.
            await ReadExactly(stream.SafeFileHandle, 0, header.Memory).ConfigureAwait(false);
            if (!header.Memory.Span.Slice(0, MagicBytes.Length).SequenceEqual(MagicBytes))
            {
                var span = header.Memory.Span.Slice(0, MagicBytes.Length).ToArray();
                throw new InvalidDataException(
                    $"Invalid MAGIC. Got [{BitConverter.ToString(span)}], expected [{BitConverter.ToString(MagicBytes)}]");
            }

            var span2 = header.Memory.Span;
            var version = ReadInt32BE(span2.Slice(20, 4));
            // Only version 1 gets past these two checks: negative values and values above 1 are
            // malformed, and 0 is rejected separately.
            if (version is < 0 or > 1)
                throw new InvalidDataException($"Invalid version: {version}");
            if (version == 0)
                throw new NotSupportedException("Version 0 files are not supported.");
            
            var span3 = header.Memory.Span;
            var blobCount = ReadInt32BE(span3.Slice(24, 4));
            var span4 = header.Memory.Span;
            var segmentSize = ReadInt32BE(span4.Slice(28, 4));
            if (blobCount <= 0)
                throw new InvalidDataException($"Invalid blobCount: {blobCount}");
            if (segmentSize <= 0)
                throw new InvalidDataException($"Invalid segmentSize: {segmentSize}");

            // 4 * blobCount lookup table
            const long lookupOffset = 32;
            // The checked multiply throws OverflowException for a huge blob count instead of
            // wrapping. The catch below still disposes the stream.
            var lookupLength = checked(blobCount * 4);
            var lookupBytes = new byte[lookupLength];
            await ReadExactly(stream.SafeFileHandle, lookupOffset, lookupBytes).ConfigureAwait(false);

            var firstSegmentByBlob = new int[blobCount];
            for (var i = 0; i < blobCount; i++)
            {
                var span = lookupBytes.AsSpan(i * 4, 4);
                firstSegmentByBlob[i] = ReadInt32BE(span);
            }

            return new HytaleIndexedStorageFile(path, stream, version, blobCount, segmentSize, firstSegmentByBlob, regionLocation);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// RandomAccess.ReadAsync may return fewer bytes than asked for, so the loop advances both the
    /// slice and the file offset until the destination is full. A read of 0 means the file ended
    /// early.
    /// </summary>
    private static async Task ReadExactly(SafeFileHandle handle, long fileOffset, Memory<byte> destination)
    {
        var total = 0;
        while (total < destination.Length)
        {
            var read = await RandomAccess
                .ReadAsync(handle, destination.Slice(total), fileOffset + total)
                .ConfigureAwait(false);

            if (read == 0)
                throw new EndOfStreamException(
                    $"Unexpected EOF while reading {destination.Length} bytes at offset {fileOffset}");

            total += read;
        }
    }

    private static int ReadInt32BE(ReadOnlySpan<byte> s) => BinaryPrimitives.ReadInt32BigEndian(s);
    
    public async Task<IArrayPoolMemoryOwner<byte>?> GetChunkAsync(ChunkPoint chunkPoint)
    {
        if (!HasChunk(chunkPoint)) return null;
        var blobIndex = GetBlobIndex(chunkPoint);
        return await ReadBlob(blobIndex).ConfigureAwait(false);
    }

    public IEnumerable<ChunkPoint> GetChunks()
    {
        for (var i = 0; i < BlobCount; i++)
        {
            if (_firstSegmentByBlob[i] != 0)
            {
                // i % 32 and i / 32 are the low and high five bits of the blob index, the inverse
                // of GetBlobIndex. They are shifted by the region's top-left chunk to give world
                // coordinates.
                yield return new ChunkPoint(i % 32, i / 32) + (ChunkVector)RegionLocation.ToChunkRect(WorldMetrics.Hytale).TopLeft;
            }
        }            
        
    }

    public bool HasAnyChunk(ChunkRect rect)
    {
        foreach (var chunk in rect.EnumChunksZx())
        {
            if (HasChunk(chunk))
                return true;
        }
        return false;
    }
    
    public bool HasChunk(ChunkPoint chunkPoint)
    {
        var regionRect = RegionLocation.ToChunkRect(WorldMetrics.Hytale);
        if (!regionRect.Contains(chunkPoint))
            return false;
        var blobIndex = GetBlobIndex(chunkPoint);
        // The bound check covers files whose table has fewer entries than the 1024 indices that
        // GetBlobIndex can produce.
        return blobIndex < BlobCount && _firstSegmentByBlob[blobIndex] != 0;
    }

    public async Task<IArrayPoolMemoryOwner<byte>?> ReadBlob(int blobIndex)
    {
        EnsureBlobIndex(blobIndex);

        var firstSegment = _firstSegmentByBlob[blobIndex];
        if (firstSegment == 0)
            return null;

        // The header is read first because compLen decides how many payload bytes to read and
        // srcLen sizes the output buffer.
        var (srcLen, compLen) = await ReadBlobHeader(firstSegment).ConfigureAwait(false);

        if (srcLen < 0 || compLen < 0)
            throw new InvalidDataException($"Negative lengths in blob header: srcLen={srcLen}, compLen={compLen}");

        // Example: with blobCount 1024 and segmentSize 4096, segment 3 starts at 32 + 4096 + 2 *
        // 4096 = 12320, so the payload ends at 12328 + compLen.
        var payloadEnd = SegmentPosition(firstSegment) + 8L + compLen;
        var fileLength = RandomAccess.GetLength(_handle);
        if (payloadEnd > fileLength)
            throw new InvalidDataException(
                $"Blob payload exceeds file length: compLen={compLen}, end={payloadEnd}, fileLength={fileLength}");

        using var compressed = Allocator<byte>.Shared.Allocate(compLen);
        await ReadCompressedPayload(firstSegment, compLen, compressed.Memory).ConfigureAwait(false);

        if (compLen > 0)
        {
            // Decompressor.GetDecompressedSize reads the size recorded in the compressed frame. A
            // declared srcLen larger than that is rejected before the output buffer is allocated.
            var decompressedBound = Decompressor.GetDecompressedSize(compressed.Memory.Span);
            if ((ulong)srcLen > decompressedBound)
                throw new InvalidDataException(
                    $"Declared srcLen {srcLen} exceeds decompressed size bound {decompressedBound}");
        }

        using var decompressor = new Decompressor();
        // Unlike the compressed buffer, dst is not disposed here; it is returned, and the caller
        // owns it and must dispose it.
        var dst = Allocator<byte>.Shared.Allocate(srcLen);
        var produced = decompressor.Unwrap(compressed.ArraySegment.AsSpan(), dst.ArraySegment.AsSpan());
        if (produced != srcLen)
            throw new InvalidDataException($"Decompressed size mismatch: expected {srcLen}, got {produced}");

        return dst;
    }

    public void Dispose()
    {
        // Disposing the stream also releases _handle, which came from it, so no reads are valid
        // afterwards.
        _stream?.Dispose();
    }

    private void EnsureBlobIndex(int blobIndex)
    {
        // The unsigned cast lets one comparison reject both negative indices and indices at or
        // above BlobCount.
        if ((uint)blobIndex >= (uint)BlobCount)
            throw new ArgumentOutOfRangeException(nameof(blobIndex),
                $"Index out of range: {blobIndex}, blobCount={BlobCount}");
    }

    private int GetBlobIndex(ChunkPoint chunkPoint)
    {
        var relative = chunkPoint.ToRegionRelative(WorldMetrics.Hytale);
        // Only the low five bits of each relative coordinate are used, giving an index from 0 to
        // 1023. Example: X=5, Z=2 gives (2 << 5) | 5 = 69.
        var segment = ((relative.Z & 31) << 5)
                      | (relative.X & 31);
        return segment;
    }

    public async Task<(int, int)> ReadBlobHeader(int firstSegmentIndex)
    {
        if (firstSegmentIndex == 0)
            throw new ArgumentException("Invalid segment index 0", nameof(firstSegmentIndex));

        // Callers must pass a nonzero segment number, which is the value stored in the lookup
        // table, not a blob index.
        var pos = SegmentPosition(firstSegmentIndex);

        using var hdr = Allocator<byte>.Shared.Allocate(8);
        await ReadExactly(_handle, pos, hdr.Memory).ConfigureAwait(false);

        // format with header: [srcLen][compLen][compressed...]
        var uncompressed = ReadInt32BE(hdr.Memory.Span.Slice(0, 4));
        var compressed = ReadInt32BE(hdr.Memory.Span.Slice(4, 4));
        return (uncompressed, compressed);
    }

    private async Task ReadCompressedPayload(int firstSegmentIndex, int compressedLength, Memory<byte> destination)
    {
        // A zero-length payload leaves the destination untouched and does no file read.
        if (compressedLength == 0) return;
        if (compressedLength < 0)
            throw new InvalidDataException($"Invalid compressedLength: {compressedLength}");

        const int header = 8; // same 8 bytes as above
        // The payload begins right after the srcLen and compLen words at the start of the first
        // segment, and it is read as one contiguous range.
        var payloadPos = SegmentPosition(firstSegmentIndex) + header;

        await ReadExactly(_handle, payloadPos, destination).ConfigureAwait(false);
    }

    private long SegmentOffset(int segmentIndex)
    {
        if (segmentIndex == 0)
            throw new ArgumentException("Invalid segment index 0", nameof(segmentIndex));
        // Segment numbers are 1-based, so segment 1 starts at offset 0 of the data area. The long
        // cast keeps large segment numbers from overflowing int.
        return (long)(segmentIndex - 1) * SegmentSize;
    }

    private long SegmentPosition(int segmentIndex) => SegmentsBase() + SegmentOffset(segmentIndex);

    private long SegmentsBase()
    {
        const long headerLen = 32L;
        // The data area begins after the 32-byte header and the 4-byte-per-blob lookup table,
        // matching the offsets OpenRead reads.
        return headerLen + BlobCount * 4L;
    }
}
