using Peltafen.Core.Tiles;

namespace Peltafen.AvaloniaApp.TileCache;

/// <summary>
/// A per-zoom tile store used as a tile cache.
/// </summary>
/// <typeparam name="TTile">The tile type.</typeparam>
public class ZoomTileCache<TTile> : ZoomTileStore<TTile>
    where TTile : class, ITile
{
    /// <summary>
    /// Creates a new <see cref="ZoomTileCache{TTile}"/> instance.
    /// </summary>
    public ZoomTileCache(
        int minZoomLevel,
        int maxZoomLevel,
        int tileSize,
        ITileSerializer<TTile> tileSerializer,
        string rootPath,
        string extension)
        : base(minZoomLevel, maxZoomLevel, tileSize, tileSerializer, rootPath, extension)
    {
    }
}
