using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;
using Peltafen.Geometry;
using Peltafen.Allocation;
using Peltafen.Minecraft.Misc;

namespace Peltafen.Minecraft.FileFormats.Java;

/// <summary>
/// Represents a region file.
/// </summary>
public class ReadOnlyRegionFile : IReadOnlyRegionFile
{
    /// <summary>
    /// The logger for this class.
    /// </summary>
    public static ILogger Logger = Log.ForContext("SourceContext", "RegionFile");

    /// <summary>
    /// The array pool memory.
    /// </summary>
    private readonly byte[] _headerData;

    /// <summary>
    /// The file stream.
    /// </summary>
    private FileStream? _stream;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReadOnlyRegionFile"/> class.
    /// </summary>
    /// <param name="regionLocation">The region location.</param>
    /// <param name="fileName">The file name.</param>
    public ReadOnlyRegionFile(RegionPoint regionLocation, string fileName)
    {
        // The header is read into memory once, here, so later lookups do not touch the file. Only
        // chunk payloads are read on demand.
        RegionLocation = regionLocation;
        FileName = fileName;
        Logger.Debug("Opening region {regionLocation}", regionLocation);

        // FileShare.Delete is important for preventing global lock on Windows when external processes read the file line anvil
        _stream = new FileStream(FileName, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 4096,
            useAsync: true);

        // The pool may return a longer array. HeaderDataMemory trims it to the 8192 header bytes,
        // which LoadHeader fills next.
        _headerData = ArrayPool<byte>.Shared.Rent(RegionHeaderFormat.BufferLength);
        // An empty file gets an all-absent header. A non-empty file shorter than the header throws
        // InvalidDataException.
        LoadHeader();
    }

    /// <summary>
    /// Gets the file name of the region file.
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// Gets the region location.
    /// </summary>
    public RegionPoint RegionLocation { get; }

    /// <summary>
    /// Use this view, never _headerData directly, because the rented array can be longer than the
    /// header.
    /// </summary>
    private Memory<byte> HeaderDataMemory =>
        _headerData.AsMemory(0, RegionHeaderFormat.BufferLength);

    /// <summary>
    /// Disposes the region file and releases the array pool memory and file stream.
    /// </summary>
    public void Dispose()
    {
        // Only the first call does anything, so the header array is returned to the pool at most
        // once.
        if(_stream != null)
        {
            _stream?.Dispose();
            _stream = null;
            ArrayPool<byte>.Shared.Return(_headerData); // Return the rented offset memory back to the pool for reuse
        }
    }

    /// <summary>
    /// Gets a decompressed stream for a chunk in the region file.
    /// </summary>
    /// <param name="chunkPoint">The chunk pointer.</param>
    /// <returns>The decompressed stream for the chunk, or <c>null</c> if the chunk is empty.</returns>
    public async Task<Stream?> GetDecompressedStreamAsync(ChunkPoint chunkPoint)
    {
        if(_stream == null)
            throw new ObjectDisposedException(nameof(ReadOnlyRegionFile));

        // Offset and length come from whole sectors, so the bytes read include padding up to the
        // sector end. For example, location 0x00000201 gives offset 8192 and length 4096. A zero
        // sector count counts as no chunk.
        if(!RegionHeaderFormat.GetChunkOffsetAndSize(HeaderDataMemory.Span, chunkPoint,
               out var chunkOffset, out var chunkLength)
           || chunkLength == 0)
            return null;

        // Read the chunk from the file stream, allocates a new pooled memory buffer
        var bufferMem = MemoryPool<byte>.Shared.Rent(chunkLength); // Must return to pool on decompression
        // RandomAccess reads at an explicit offset and ignores the stream position, so overlapping
        // calls do not move each other's read point.
        var bytesRead = await RandomAccess.ReadAsync(_stream.SafeFileHandle,
            bufferMem.Memory.Slice(0, chunkLength),
            chunkOffset).ConfigureAwait(false);

        // A short read means the header points past the end of the file.
        if(bytesRead != chunkLength)
            throw new InvalidDataException(
                $"Error loading chunk {chunkPoint} from region {RegionLocation}");

        // Do this on the thread pool to avoid blocking the calling thread.
        return await Task.Run(() =>
            RegionCompressor.GetDecompressedStream(bufferMem)).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the decompressed data of a chunk in the region file.
    /// </summary>
    /// <param name="chunkPoint">The chunk pointer.</param>
    /// <returns>The pooled chunk data, or <c>null</c> if the chunk is empty.</returns>
    public async Task<IArrayPoolMemoryOwner<byte>?> GetChunkAsync(ChunkPoint chunkPoint)
    {
        // The decompressed stream is disposed once it has been copied. The caller owns the
        // returned pooled memory and gets null for a missing chunk.
        await using var stream = await GetDecompressedStreamAsync(chunkPoint).ConfigureAwait(false);
        return stream?.ReadToPooledMemory();
    }

    /// <summary>
    /// Checks if the region file has a chunk at the specified location.
    /// </summary>
    /// <param name="chunkPoint">The chunk pointer.</param>
    /// <returns><c>true</c> if the chunk exists; otherwise, <c>false</c>.</returns>
    public bool HasChunk(ChunkPoint chunkPoint)
    {
        // Without this check, the 31-masking in the header index would map a point outside this
        // region onto one of its own chunks.
        if(!RegionLocation.ToChunkRect().Contains(chunkPoint))
            return false;
        return RegionHeaderFormat.HasChunk(HeaderDataMemory.Span, chunkPoint);
    }

    /// <summary>
    /// Checks if the region file has any chunks within the specified rectangle.
    /// </summary>
    /// <param name="chunkRect">The rectangle of chunks.</param>
    /// <returns><c>true</c> if any chunks exist within the rectangle; otherwise, <c>false</c>.</returns>
    public bool HasAnyChunk(ChunkRect chunkRect)
    {
        // Only chunks inside this region are tested. An empty intersection yields false.
        return chunkRect
            .Intersect(RegionLocation.ToChunkRect())
            .EnumChunksZx()
            .Any(c => RegionHeaderFormat.HasChunk(HeaderDataMemory.Span, c));
    }

    /// <summary>
    /// Enumerates all the chunks in the region file.
    /// </summary>
    /// <returns>An enumerable collection of chunk points.</returns>
    public IEnumerable<ChunkPoint> GetChunks()
    {
        // Results are yielded lazily in absolute chunk coordinates, with z in the outer loop and x
        // fastest.
        return RegionHeaderFormat.GetChunks(HeaderDataMemory, RegionLocation);
    }

    /// <summary>
    /// Loads the header of the region file.
    /// </summary>
    private void LoadHeader()
    {
        if(_stream == null)
            throw new ObjectDisposedException(nameof(ReadOnlyRegionFile));

        // A zero-length file is treated as a region with no chunks.
        if(_stream.Length == 0)
            HeaderDataMemory.Span.Fill(0); // Fresh empty file should be initialized with zeros
        else if(RandomAccess.Read(_stream.SafeFileHandle, HeaderDataMemory.Span, 0) !=
                HeaderDataMemory.Length)
            throw new InvalidDataException("Error loading region header");
    }
}
