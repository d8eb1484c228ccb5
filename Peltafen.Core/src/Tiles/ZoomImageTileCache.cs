/*
 * A zoom tile cache of image tiles whose serializer and file extension both come from one image
 * format, e.g. Png gives ".png".
 */
namespace Peltafen.Core.Tiles;

public class ZoomImageTileCache : ZoomTileCache<Core.Tiles.ImageSharp.ImageTile, TileMetadata>
{
    public ZoomImageTileCache(int minZoomLevel, int maxZoomLevel, int tileSize, Core.Tiles.ImageSharp.ImageFormat imageFormat, string rootPath) :
        base(minZoomLevel, maxZoomLevel, tileSize, new Core.Tiles.ImageSharp.ImageSerializer(imageFormat), rootPath, "." + imageFormat.ToString().ToLowerInvariant())
    {
    }
}
