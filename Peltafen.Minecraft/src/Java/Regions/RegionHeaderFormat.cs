using System.Buffers.Binary;
using Peltafen.Geometry;

namespace Peltafen.Minecraft.FileFormats.Java;

/// <summary>
/// The header of an Anvil region file: a 4 KiB table of chunk locations (3-byte big-endian sector offset and a sector
/// count for each of the 32x32 chunks, x fastest), followed by a 4 KiB table of chunk timestamps.
/// </summary>
public static class RegionHeaderFormat
{
    public const int SectorSize = 4096;
    /// <summary>
    /// The header is exactly two sectors: the location table followed by the timestamp table.
    /// </summary>
    public const int BufferLength = 2 * SectorSize;

    /// <summary>
    /// Masking with 31 also maps negative coordinates into the 0..31 range. Chunk (33, -1) becomes
    /// local (1, 31), so the entry starts at byte (1 + 31 * 32) * 4 = 3972.
    /// </summary>
    private static int GetLocationOffset(ChunkPoint chunkPoint) => ((chunkPoint.X & 31) + (chunkPoint.Z & 31) * 32) * 4;

    public static bool GetChunkOffsetAndSize(ReadOnlySpan<byte> header, ChunkPoint chunkPoint, out long offset, out int length)
    {
        var location = BinaryPrimitives.ReadUInt32BigEndian(header[GetLocationOffset(chunkPoint)..]);
        // The top 24 bits hold the sector offset and the low 8 bits the sector count. The cast to
        // long keeps the multiplication from overflowing int.
        offset = (long)(location >> 8) * SectorSize;
        length = (int)(location & 0xFF) * SectorSize;
        // This returns true for any nonzero entry, even one with a zero count. HasChunk also
        // requires length > 0.
        return location != 0;
    }

    public static bool HasChunk(ReadOnlySpan<byte> header, ChunkPoint chunkPoint) =>
        GetChunkOffsetAndSize(header, chunkPoint, out _, out var length) && length > 0;

    public static IEnumerable<ChunkPoint> GetChunks(ReadOnlyMemory<byte> header, RegionPoint regionLocation)
    {
        for(var z = 0; z < 32; z++)
            for(var x = 0; x < 32; x++)
            {
                var chunkPoint = new ChunkPoint(regionLocation.X * 32 + x, regionLocation.Z * 32 + z);
                if(HasChunk(header.Span, chunkPoint))
                    yield return chunkPoint;
            }
    }
}
