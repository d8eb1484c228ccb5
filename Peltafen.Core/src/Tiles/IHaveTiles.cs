/*
 * Read access to a tile grid: its bounding tile rectangle, tile size, an async fetch of one tile
 * that may return null, and presence checks for one tile or a rectangle.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles;

public interface IHaveTiles<TTile> where TTile : class
{
    IntRect BoundsTileRect { get; }
    int TileSize { get; }
    Task<TTile?> GetTileAsync(IntPoint tilePoint, CancellationToken ctsToken);
    bool HasTile(IntPoint tilePoint);
    bool HasTiles(IntRect tileRect);
}
