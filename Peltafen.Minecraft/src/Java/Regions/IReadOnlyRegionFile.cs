using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Minecraft.FileFormats.Java;

/// <summary>
/// Read access to the chunks of a region file.
/// </summary>
public interface IReadOnlyRegionFile : IDisposable
{
    RegionPoint RegionLocation { get; }
    Task<IArrayPoolMemoryOwner<byte>?> GetChunkAsync(ChunkPoint chunkPoint);
    IEnumerable<ChunkPoint> GetChunks();
    bool HasChunk(ChunkPoint chunkPoint);
    bool HasAnyChunk(ChunkRect chunkRect);
}
