/*
 * Declares the same kind of access for whole regions, and adds per-region hash bytes that callers
 * can fetch for one region or for all regions at once.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Level.Abstractions;

public interface IRegionProvider<T> where T : class
{
    RegionRect BoundsRegionRect { get; }
    Task<T> GetRegion(RegionPoint regionPoint, CancellationToken ctsToken);
    IEnumerable<RegionPoint> GetRegions();
    IEnumerable<RegionPoint> GetRegions(RegionRect regionRect);
    /// <summary>
    /// Gives the hashes for all regions as a read-only map keyed by region position.
    /// </summary>
    IReadOnlyDictionary<RegionPoint, byte[]> GetRegionsWithHash();
    byte[] GetRegionHash(RegionPoint regionPoint);
    bool HasRegion(RegionPoint regionPoint);
    bool HasRegions(RegionRect regionRect);
}
