using Peltafen.Level.DataSources;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldDimension : IAsyncDisposable
{
    string DimensionId { get; }

    int? DimensionNumber { get; }

    /// <summary>
    /// The minimum Y value that this source of data can have.
    /// </summary>
    int MinY { get; }

    /// <summary>
    /// The maximum Y value that this source of data can have.
    /// </summary>
    int MaxY { get; }

    /// <summary>
    /// The Y value at which the sea level is.
    /// </summary>
    int SeaY { get; }

    int MountainY { get; }

    /// <summary>
    /// Terrain and entity data come from separate region providers that both use RegionPoint.
    /// </summary>
    IRegionProvider<IWorldRegion> Regions { get; }

    IRegionProvider<IWorldEntityRegion> EntityRegions { get; }
}
