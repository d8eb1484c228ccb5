/*
 * Player record with an immutable id; every other field is set after construction.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;

namespace Peltafen.Level.Registry;

public class Player(string id) : IPlayer
{
    public string Id { get; } = id;
    public string Dimension { get; set; }
    public WorldPoint3D? Location { get; set; }
    public bool IsLocal { get; set; }
    public double? Rotation { get; set; }
    public string Name { get; set; }
}
