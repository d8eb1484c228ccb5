using Peltafen.AvaloniaControls.Map.Tile.Caching;
using Peltafen.Common;

namespace Peltafen.AvaloniaControls.Map.Model;

/// <summary>An image tile layer that, with caching on, shows a returning tile's last image while it is made again.</summary>
public class CachingAvaloniaImageTileLayer : AvaloniaImageTileLayer
{
    private readonly TileImageCache? _cache;

    public CachingAvaloniaImageTileLayer(string id, int tileSize, bool caching, IWriteableBitmapPool writeableBitmapPool)
        : base(id, tileSize, writeableBitmapPool)
    {
        if (caching)
            _cache = new TileImageCache(256);
    }

    protected override ITile CreateTile(TileKey tileKey)
    {
        var tile = base.CreateTile(tileKey);
        if (tile is AvaloniaImageTile imageTile && _cache?.Take(tileKey) is { } image)
            imageTile.SetCachedImage(image);
        return tile;
    }

    protected override void OnTilesChanged(List<IRef<ITile>> tilesCreated, List<IRef<ITile>> tilesDropped)
    {
        if (_cache != null)
            foreach (var t in tilesDropped)
                if (t.Item is AvaloniaImageTile { IsFinished: true } tile && tile.DetachImage() is { } image)
                    _cache.Add(tile.TileKey, image);
        base.OnTilesChanged(tilesCreated, tilesDropped);
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        _cache?.Dispose();
    }
}
