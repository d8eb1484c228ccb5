/*
 * Gives the tile set of the same tile type for a zoom level.
 */
namespace Peltafen.Core.Tiles;

public interface IHaveZoomTiles<T> where T : class
{
    IHaveTiles<T> GetTiles(int zoomLevel);
}
