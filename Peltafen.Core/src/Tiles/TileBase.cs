/*
 * Holds a tile's grid location and size, both fixed at construction.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles;

public class TileBase : ITile
{
    public TileBase(IntPoint tileLocation, int tileSize)
    {
        TileLocation = tileLocation;
        TileSize = tileSize;
    }

    public IntPoint TileLocation { get; }
    public int TileSize { get; }
}
