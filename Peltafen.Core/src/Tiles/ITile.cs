/*
 * A tile exposes its grid location and its size.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles;

public interface ITile
{
    IntPoint TileLocation { get; }
    int TileSize { get; }
}
