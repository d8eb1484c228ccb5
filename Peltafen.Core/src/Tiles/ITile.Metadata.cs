/*
 * Declares contracts for tiles addressed by integer tile points. These cover metadata carrying two
 * version hashes, an owner exposing a tile as a task, and a store that gets, adds, updates and
 * removes tiles and their metadata.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Geometry;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Core.Tiles;

public interface ITileMetadata
{
    string SourceVersionHash { get; set; }
    string VersionHash { get; set; }
}

public interface ITileOwner<TTile> : IDisposable
    where TTile : class
{
    /// <summary>
    /// Awaiting the task yields the tile once it is available.
    /// </summary>
    Task<TTile> Tile { get; }
}

public interface ITileStore<TTile, TMetadata>
    where TTile : class, ITile
    where TMetadata : class, ITileMetadata
{
    int TileSize { get; }

    /// <summary>
    /// May yield null; HasTile checks presence without loading a tile.
    /// </summary>
    Task<TTile?> GetTileAsync(IntPoint tilePoint, CancellationToken ctsToken);
    TMetadata? GetTileMetadata(IntPoint tilePoint);
    bool HasTile(IntPoint tilePoint);
    Task RemoveTileAsync(IntPoint tilePoint);
    void SetTileMetadata(IntPoint tilePoint, TMetadata metadata);

    Task UpdateOrAddTileAsync(
        IntPoint tilePoint,
        TTile tile);
}
