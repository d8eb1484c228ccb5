/*
 * Layers a chunk cache on top of a region cache. Holding chunks first holds the regions that
 * contain them, and preloading loads those regions before the chunks. Loading a chunk reads it
 * from its already-loaded region and then runs the prepare callback. The holder also records the
 * vertical extent of its loaded chunks, and disposing it releases chunks before regions.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Cache;

public class AsyncChunkCache(
    AsyncRegionCache regionCache,
    WorldMetrics worldMetrics,
    Func<IWorldChunk, Task> prepareChunk
) : AsyncCacheBase<ChunkPoint, IWorldChunk, IAsyncChunkCacheHolder>
{
    private readonly AsyncRegionCache _regionCache = regionCache;
    private readonly WorldMetrics _worldMetrics = worldMetrics;
    private readonly Func<IWorldChunk, Task> _prepareChunk = prepareChunk;

    public override async Task<IAsyncChunkCacheHolder> HoldAsync(HashSet<ChunkPoint> locations)
    {
        // Maps each chunk to its region. The HashSet collapses many chunks in one region into a
        // single region hold.
        var regionPoints = locations
            .Select(key => key.ToRegionPoint(_worldMetrics))
            .ToHashSet<RegionPoint>();
        var regionHolder = await _regionCache.HoldAsync(regionPoints).ConfigureAwait(false);
        var holder = await base.HoldAsync(locations).ConfigureAwait(false);
        ((AsyncChunkCacheHolder)holder).RegionHolder = regionHolder;
        return holder;
    }

    protected override IAsyncChunkCacheHolder CreateHolder(HashSet<ChunkPoint> locations)
    {
        return new AsyncChunkCacheHolder(this, locations);
    }

    protected override async Task<IWorldChunk?> LoadItemAsync(
        ChunkPoint key,
        CancellationToken cancellationToken
    )
    {
        var regionPoint = key.ToRegionPoint(_worldMetrics);
        // GetItem needs the region already loaded, which the region-first order in PreloadAsync
        // guarantees. A missing region yields a null chunk.
        var region = _regionCache.GetItem(regionPoint);

        if (region is null)
            return null;

        var chunk = await region.GetChunk(key, cancellationToken).ConfigureAwait(false);
        if (chunk is null)
            return null;

        // If preparation fails, the chunk is disposed here and the error rethrown. The base cache
        // then sees a faulted load and skips disposal.
        try
        {
            await _prepareChunk(chunk).ConfigureAwait(false);
        }
        catch
        {
            chunk.Dispose();
            throw;
        }

        return chunk;
    }

    protected override async Task PreloadAsync(
        AsyncCacheHolder holder,
        CancellationToken cancellationToken
    )
    {
        var chunkHolder = (AsyncChunkCacheHolder)holder;
        await chunkHolder.RegionHolder.PreloadAsync(cancellationToken).ConfigureAwait(false);
        await base.PreloadAsync(chunkHolder, cancellationToken).ConfigureAwait(false);
    }

    protected class AsyncChunkCacheHolder(
        AsyncCacheBase<ChunkPoint, IWorldChunk, IAsyncChunkCacheHolder> cache,
        HashSet<ChunkPoint> locationsToHold
    ) : AsyncCacheHolder(cache, locationsToHold), IAsyncChunkCacheHolder
    {
        /// <summary>
        /// MinY and MaxY stay at the full int range until a preload finds at least one chunk.
        /// </summary>
        public int MinY { get; private set; } = int.MinValue;

        public int MaxY { get; private set; } = int.MaxValue;

        public IAsyncCacheHolder<RegionPoint, IWorldRegion> RegionHolder { get; set; } = null!;

        public override async ValueTask DisposeAsync()
        {
            // Chunks are released before the regions they were read from.
            await base.DisposeAsync().ConfigureAwait(false);
            if (RegionHolder is not null)
                await RegionHolder.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Bounding rectangle of the held chunk points, computed once at construction.
        /// </summary>
        public ChunkRect ChunkRect { get; } = ChunkRect.BoundsRectOf(locationsToHold);

        public override async Task PreloadAsync(CancellationToken cancellationToken)
        {
            await base.PreloadAsync(cancellationToken).ConfigureAwait(false);

            // Sentinels detect whether any chunk loaded. For chunks spanning -64..320 and 0..256,
            // MinY becomes -64 and MaxY becomes 320.
            var minY = int.MaxValue;
            var maxY = int.MinValue;

            foreach (var key in LocationsToHold)
            {
                var chunk = Cache.GetItem(key);
                if (chunk is not null)
                {
                    minY = Math.Min(chunk.MinY, minY);
                    maxY = Math.Max(chunk.MaxY, maxY);
                }
            }

            if (minY != int.MaxValue)
                MinY = minY;
            if (maxY != int.MinValue)
                MaxY = maxY;
        }
    }
}
