/*
 * Async tile storage keyed by tile point: get, add or replace, remove, and read or write per-tile
 * metadata, plus a synchronous existence check and the store's tile size.
 */
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles;

public interface ITileStore<TTile> where TTile : class, ITile
{
    int TileSize { get; }
    Task<TTile?> GetTileAsync(IntPoint tilePoint, CancellationToken ctsToken);
    Task<TileMetadata> GetTileMetadataAsync(IntPoint tilePoint);
    bool HasTile(IntPoint tilePoint);
    Task RemoveTileAsync(IntPoint tilePoint);
    Task SetTileMetadataAsync(IntPoint tilePoint, TileMetadata metadata);
    Task UpdateOrAddTileAsync(IntPoint tilePoint, TTile tile, CancellationToken ctsToken);
}
