/*
 * Builds one TileStore per zoom level from MinZoomLevel to MaxZoomLevel inclusive. Each store is
 * rooted at a "zoom.N" folder under the absolute root and shares the tile size, serializer and
 * extension. Callers select a level's store through TileStores.
 */
namespace Peltafen.Core.Tiles;

public class ZoomTileStore<TTile, TMetadata>
    where TTile : class, ITile
    where TMetadata : class, ITileMetadata
{
	public ZoomTileStore(int minZoomLevel, int maxZoomLevel, int tileSize, ITileSerializer<TTile> tileSerializer, string rootPath, string extension)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            throw new ArgumentException("Root path must not be empty", nameof(rootPath));

        MinZoomLevel = minZoomLevel;
        MaxZoomLevel = maxZoomLevel;
        TileSize = tileSize;
        TileSerializer = tileSerializer;
        // The path is resolved against the current directory once, so a later change of working
        // directory does not move the stores.
        RootPath = Path.GetFullPath(rootPath);
        Extension = extension;

        var tileStores = new Dictionary<int, ITileStore<TTile, TMetadata>>();
        // For example, levels 0 to 2 create zoom.0, zoom.1 and zoom.2; if the minimum exceeds the
        // maximum, TileStores stays empty.
        for (int zoomLevel = MinZoomLevel; zoomLevel <= MaxZoomLevel; zoomLevel++)
        {
            tileStores[zoomLevel] = new TileStore<TTile, TMetadata>(
                TileSize,
                TileSerializer,
                Path.Combine(RootPath, "zoom." + zoomLevel),
                Extension);
        }

        this.TileStores = tileStores;
    }

    public int MinZoomLevel { get; }

    public int MaxZoomLevel { get; }

    public string RootPath { get; }

    public string Extension { get; }

    public int TileSize { get; }

    public ITileSerializer<TTile> TileSerializer { get; }

    public IReadOnlyDictionary<int, ITileStore<TTile, TMetadata>> TileStores { get; }
}
