/*
 * Hands out tiles from a generator through a ReferenceCountingIdentityMap keyed by tile point,
 * whose factory calls the generator's GetTileAsync. Bounds, tile size and existence checks are
 * passed straight to the generator, and each request gets back a TileOwner that wraps the task.
 */
using System.Runtime.CompilerServices;
using Peltafen.Misc;
using Peltafen.Geometry;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Core.Tiles;

public class TileManager<TTile> : ITileManager<TTile>, IHaveTiles<ITileOwner<TTile>> where TTile : class
{
    private ReferenceCountingIdentityMap<IntPoint, Task<TTile>> _tiles;

    public TileManager(IHaveTiles<TTile> generator)
    {
        this.Generator = generator;
        this._tiles = new ReferenceCountingIdentityMap<IntPoint, Task<TTile>>((IntPoint tilePoint, CancellationToken ctsToken) =>
        {
            return Generator.GetTileAsync(tilePoint, ctsToken);
        });
    }

    public IHaveTiles<TTile> Generator { get; }

    public IntRect BoundsTileRect => this.Generator.BoundsTileRect;

    public int TileSize => this.Generator.TileSize;

    /// <summary>
    /// Nothing is awaited here, so this returns at once; callers await the owner's Tile to get the
    /// tile itself.
    /// </summary>
    public async Task<ITileOwner<TTile>> GetTileAsync(IntPoint tilePoint, CancellationToken ctsToken)
    {
        var tile = _tiles.Reference(tilePoint, ctsToken);
        return new TileOwner<TTile>(this, tile);
    }

    public bool HasTile(IntPoint tilePoint)
    {
        return Generator.HasTile(tilePoint);
    }

    public bool HasTiles(IntRect tileRect)
    {
        return Generator.HasTiles(tileRect);
    }
}
