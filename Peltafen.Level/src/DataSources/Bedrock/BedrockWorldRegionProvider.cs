/*
 * Region provider backed by a Bedrock dimension index; the index's region map answers enumeration,
 * hash and presence queries, while the regions themselves come from a supplied factory.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Bedrock;

public class BedrockWorldRegionProvider<T>(
    BedrockDimensionIndex index,
    Func<RegionPoint, T> regionFunc)
    : IRegionProvider<T>
    where T : class
{
    #region IAsyncDisposable Members

    public async ValueTask DisposeAsync()
    {
    }

    #endregion

    #region IRegionProvider<T> Members

    public Task<T> GetRegion(RegionPoint regionPoint, CancellationToken ctsToken)
    {
        // Calls the factory on every request and returns an already-completed task; the index is
        // not consulted.
        return Task.FromResult(regionFunc(regionPoint));
    }

    public IEnumerable<RegionPoint> GetRegions()
    {
        return index.Regions.Keys;
    }

    public IEnumerable<RegionPoint> GetRegions(RegionRect regionRect)
    {
        return index.Regions.Keys.Where(regionRect.Contains);
    }

    public IReadOnlyDictionary<RegionPoint, byte[]> GetRegionsWithHash()
    {
        return index.Regions.ToDictionary(r => r.Key, r => r.Value.Hash);
    }

    public byte[]? GetRegionHash(RegionPoint regionPoint)
    {
        return index.Regions.TryGetValue(regionPoint, out var region) ? region.Hash : null;
    }

    public bool HasRegion(RegionPoint regionPoint)
    {
        return index.Regions.ContainsKey(regionPoint);
    }

    /// <summary>
    /// Computed once when the provider is constructed, from the index keys present at that time.
    /// </summary>
    public RegionRect BoundsRegionRect { get; } = RegionRect.BoundsRectOf(index.Regions.Keys);

    /// <summary>
    /// After the bounds checks, the cheaper scan is chosen: a 10x10 rect (100 cells) against 40
    /// indexed regions tests those 40 keys, while a 2x3 rect probes its 6 cells; the double cast
    /// keeps the area product from overflowing.
    /// </summary>
    public bool HasRegions(RegionRect regionRect)
    {
        if (!regionRect.IntersectsWith(BoundsRegionRect)) return false;
        if (regionRect.Contains(BoundsRegionRect)) return true;

        // small index scan
        if ((double) regionRect.Width * regionRect.Height > index.Regions.Count)
            return index.Regions.Keys.Any(regionRect.Contains);

        // small rect scan
        return regionRect.EnumRegionsZx()
            .Any(r => index.Regions.ContainsKey(r));
    }

    #endregion
}
