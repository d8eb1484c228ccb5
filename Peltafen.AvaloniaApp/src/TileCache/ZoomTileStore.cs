using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Peltafen.Core.Tiles;

namespace Peltafen.AvaloniaApp.TileCache;

/// <summary>
/// Contains and maintains per-zoom tiles for a tile store.
/// </summary>
/// <typeparam name="TTile">The tile type.</typeparam>
public class ZoomTileStore<TTile>
    where TTile : class, ITile
{
    /// <summary>
    /// Creates a new <see cref="ZoomTileStore{TTile}"/> instance.
    /// </summary>
    /// <param name="minZoomLevel">The min zoom level.</param>
    /// <param name="maxZoomLevel">The max zoom level.</param>
    /// <param name="tileSize">The tile size. Note: all tiles must have the same tile size!</param>
    /// <param name="tileSerializer">The tile serializer.</param>
    public ZoomTileStore(
        int minZoomLevel,
        int maxZoomLevel,
        int tileSize,
        ITileSerializer<TTile> tileSerializer,
        string rootPath,
        string extension)
    {
        // Null, empty and whitespace-only paths are rejected here, before Path.GetFullPath sees
        // them.
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("Root path must not be empty", nameof(rootPath));
        }

        MinZoomLevel   = minZoomLevel;
        MaxZoomLevel   = maxZoomLevel;
        TileSize       = tileSize;
        TileSerializer = tileSerializer;
        // A relative path is resolved against the working directory at construction time, so later
        // directory changes do not move the cache.
        RootPath       = Path.GetFullPath(rootPath);
        Extension      = extension;

        // for each zoom level, create a separate tile store
        var zoomToTileStore = new Dictionary<int, ITileStore<TTile>>();
        // The range is inclusive. If min is greater than max, no stores are created and TileStores
        // stays empty.
        for (var zoomLevel = MinZoomLevel; zoomLevel <= MaxZoomLevel; zoomLevel++)
        {
            // Each level gets its own subdirectory. For example, level 3 under "/cache" becomes
            // "/cache/zoom.3". Invariant culture keeps the number format independent of the user's
            // locale.
            zoomToTileStore[zoomLevel] = new TileStore<TTile>(
                TileSize,
                TileSerializer,
                Path.Combine(RootPath, $"zoom.{zoomLevel.ToString(CultureInfo.InvariantCulture)}"),
                Extension);
        }

        TileStores = zoomToTileStore;
    }

    /// <summary>
    /// Gets the min zoom level.
    /// </summary>
    public int MinZoomLevel { get; }

    /// <summary>
    /// Gets the max zoom level.
    /// </summary>
    public int MaxZoomLevel { get; }

    /// <summary>
    /// Gets the root path where this cache is located.
    /// </summary>
    public string RootPath { get; }

    /// <summary>
    /// Gets the extension for the tile files.
    /// </summary>
    public string Extension { get; }

    /// <summary>
    /// Gets the tile size used by this cache.
    /// </summary>
    public int TileSize { get; }

    /// <summary>
    /// Gets the tile serializer.
    /// </summary>
    public ITileSerializer<TTile> TileSerializer { get; }

    /// <summary>
    /// Gets the tile stores.
    /// </summary>
    public IReadOnlyDictionary<int, ITileStore<TTile>> TileStores { get; }

    /// <summary>
    /// Gets whether the cache is closed.
    /// </summary>
    public bool IsClosed { get; private set; }

    /// <summary>
    /// Closes the cache and all zoom tile caches.
    /// </summary>
    public async Task CloseAsync()
    {
        // This is set before the stores are closed, so it already reads true while closing is
        // still in progress.
        IsClosed = true;
        foreach (var tileStore in TileStores.Values)
        {
            // The cast holds because the constructor only inserts TileStore instances. Stores are
            // closed one after another.
            await ((TileStore<TTile>)tileStore).CloseAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Determines whether this tile store contains tiles for the given zoom level.
    /// </summary>
    /// <param name="zoomLevel">The zoom level to check.</param>
    /// <returns>True if this tile store contains tiles for the given zoom level, False otherwise.</returns>
    public bool HasZoomLevel(int zoomLevel)
    {
        // This matches the keys of TileStores, which cover exactly this inclusive range.
        return zoomLevel >= MinZoomLevel && zoomLevel <= MaxZoomLevel;
    }
}
