/*
 * Concrete tile type that adds nothing to TerrainDbTileBase.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles.Terrain.Db;

public class TerrainDbTile : TerrainDbTileBase
{
    public TerrainDbTile(IntPoint tileLocation, int tileSize, WorldMetrics worldMetrics)
        : base(tileLocation, tileSize, worldMetrics)
    {
    }
}
