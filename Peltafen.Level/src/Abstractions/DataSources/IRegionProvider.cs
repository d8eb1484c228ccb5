/*
 * Asynchronously disposable source of regions of type T: fetch by point (the result may be null),
 * enumerate all regions or those within a rectangle, read per-region hash bytes, and test
 * presence.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IRegionProvider<T> : IAsyncDisposable
    where T : class
{
    RegionRect BoundsRegionRect { get; }

    Task<T?> GetRegion(RegionPoint regionPoint, CancellationToken ctsToken);

    IEnumerable<RegionPoint> GetRegions();

    IEnumerable<RegionPoint> GetRegions(RegionRect regionRect);

    IReadOnlyDictionary<RegionPoint, byte[]> GetRegionsWithHash();

    byte[]? GetRegionHash(RegionPoint regionPoint);

    bool HasRegion(RegionPoint regionPoint);

    bool HasRegions(RegionRect regionRect);
}
