/*
 * Exposes an optional player location in world coordinates and an optional dimension string.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldPlayerProperties
{
    WorldPoint3D? Location { get; }

    string? Dimension { get; }
}
