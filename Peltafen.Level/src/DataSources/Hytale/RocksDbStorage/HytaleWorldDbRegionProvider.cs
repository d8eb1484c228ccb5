/*
 * Serves regions listed in a HytaleDimensionIndex and builds each one with the supplied factory.
 * Region listings and existence checks come straight from the index keys, and every region's hash
 * is empty or null.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Hytale.RocksDbStorage;

public class HytaleWorldDbRegionProvider<T>
    : IRegionProvider<T> where T : class
{
    private readonly HytaleDimensionIndex _index;
    private readonly Func<RegionPoint, T> _regionFunc;

    public HytaleWorldDbRegionProvider(
        HytaleDimensionIndex index,
        Func<RegionPoint, T> regionFunc) {
        _index = index;
        _regionFunc = regionFunc;

        // The bounds are computed once here, so regions added to the index later do not widen
        // them.
        BoundsRegionRect = RegionRect.BoundsRectOf(_index.Regions.Keys);
    }

    public Task<T?> GetRegion(
        RegionPoint regionPoint,
        CancellationToken ctsToken) {
        // The factory runs synchronously, and its result is wrapped in a completed task.
        return Task.FromResult(_regionFunc(regionPoint));
    }

    public IEnumerable<RegionPoint> GetRegions() {
        return _index.Regions.Keys;
    }

    public IEnumerable<RegionPoint> GetRegions(RegionRect regionRect) {
        return _index.Regions.Keys.Where(regionRect.Contains);
    }

    public IReadOnlyDictionary<RegionPoint, byte[]> GetRegionsWithHash() {
        // Every region is mapped to an empty hash.
        return _index.Regions.ToDictionary(r => r.Key,
            r => Array.Empty<byte>());
    }

    public byte[]? GetRegionHash(RegionPoint regionPoint) {
        return null;
    }

    public bool HasRegion(RegionPoint regionPoint) {
        return _index.Regions.ContainsKey(regionPoint);
    }

    public RegionRect BoundsRegionRect { get; }

    public bool HasRegions(RegionRect regionRect) {
        // Rectangles outside the bounds are rejected, and rectangles covering the whole bounds are
        // accepted, without looking at any keys.
        if (!regionRect.IntersectsWith(BoundsRegionRect))
            return false;

        if (regionRect.Contains(BoundsRegionRect))
            return true;

        // Whichever side is smaller gets scanned. For example, a 100 by 100 rectangle (10,000
        // points) against 50 regions scans the 50 keys; a 2 by 2 rectangle probes its 4 points.
        if ((long)regionRect.Width * regionRect.Height > _index.Regions.Count)
            return _index.Regions.Keys.Any(regionRect.Contains);

        return regionRect.EnumRegionsZx()
            .Any(r => _index.Regions.ContainsKey(r));
    }

    public async ValueTask DisposeAsync() {
    }
}
