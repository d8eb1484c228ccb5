/*
 * Pairs a tile's task with the TileManager that handed it out; callers obtain the tile by awaiting
 * Tile.
 */
using Peltafen.Misc;

namespace Peltafen.Core.Tiles;

public class TileOwner<TTile> : ITileOwner<TTile>, IDisposable
    where TTile : class
{
    public TileOwner(TileManager<TTile> tileManager, Task<TTile> tile)
    {
        this.TileManager = tileManager;
        Tile = tile;
    }

    protected TileManager<TTile> TileManager { get; }

    public void Dispose()
    {
    }

    public Task<TTile> Tile { get; }
}
