/*
 * A zoom tile store that can be wiped: Flush recursively deletes the root folder, with every zoom
 * level's tiles and metadata, and throws if the folder does not exist.
 */
namespace Peltafen.Core.Tiles;

public class ZoomTileCache<TTile, TMetadata> : ZoomTileStore<TTile, TMetadata>
    where TTile : class, ITile
    where TMetadata : class, ITileMetadata
{
    public ZoomTileCache(int minZoomLevel, int maxZoomLevel, int tileSize, ITileSerializer<TTile> tileSerializer, string rootPath, string extension):
        base(minZoomLevel, maxZoomLevel, tileSize, tileSerializer, rootPath, extension)
    {
    }

    public void Flush()
    {
        Directory.Delete(RootPath, true);
    }
}
