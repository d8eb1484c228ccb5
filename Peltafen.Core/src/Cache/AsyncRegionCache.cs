/*
 * Loads regions through the supplied region provider and wraps held keys in plain base holders. A
 * null region is cached like any other value, and the chunk cache treats it as absent.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Cache;

public class AsyncRegionCache(IRegionProvider<IWorldRegion> regionProvider)
    : AsyncCacheBase<RegionPoint, IWorldRegion, IAsyncCacheHolder<RegionPoint, IWorldRegion>>
{
    protected override Task<IWorldRegion?> LoadItemAsync(
        RegionPoint key,
        CancellationToken cancellationToken
    )
    {
        return regionProvider.GetRegion(key, cancellationToken);
    }

    protected override IAsyncCacheHolder<RegionPoint, IWorldRegion> CreateHolder(
        HashSet<RegionPoint> locations
    )
    {
        return new AsyncCacheHolder(this, locations);
    }
}
