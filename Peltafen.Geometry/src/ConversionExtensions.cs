/*
 * Converts a chunk rect to blocks by shifting all four fields, so chunks 2..4 at 16 blocks each
 * give blocks 32..64.
 */
namespace Peltafen.Geometry;

public static class ConversionExtensions
{
    public static BlockRect ToBlockRect(this ChunkRect r, WorldMetrics m) =>
        new(r.Left << m.BlocksPerChunkShift, r.Top << m.BlocksPerChunkShift, r.Width << m.BlocksPerChunkShift, r.Height << m.BlocksPerChunkShift);
}
