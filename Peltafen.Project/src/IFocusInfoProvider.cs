/*
 * Asynchronous, cancellable lookups of the region, chunk or chunk slice at given coordinates, each
 * returning a reference or null. A synchronous cached Y lookup may also return null.
 */
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Project;

public interface IFocusInfoProvider
{
    Task<IRef<IWorldRegion>?> GetRegionAsync(RegionPoint regionPoint, CancellationToken cancellationToken);
    Task<IRef<IWorldChunk>?> GetChunkAsync(ChunkPoint chunkPoint, CancellationToken cancellationToken);
    Task<IRef<SliceTileHolder>?> GetChunkSliceAsync(ChunkPoint chunkPoint, CancellationToken cancellationToken);
    int? GetCachedY(BlockPoint blockPoint);
}
