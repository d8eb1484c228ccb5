/*
 * Player contract: id, name, dimension, local flag, and optional position and rotation.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions;

public interface IPlayer
{
    string Id { get; }
    string Dimension { get; }
    WorldPoint3D? Location { get; }
    bool IsLocal { get; }
    double? Rotation { get; }
    string Name { get; }
}
