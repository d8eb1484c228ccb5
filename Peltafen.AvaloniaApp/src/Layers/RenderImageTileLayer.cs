/*
 * An image tile layer that passes tile lifecycle to a pluggable renderer. Creation and drop
 * notifications reach the renderer after the base layer handles them, a refresh updates every
 * visible tile, and disposing the layer also disposes the renderer.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;

namespace Peltafen.AvaloniaApp.Layers;

public class RenderImageTileLayer : CachingAvaloniaImageTileLayer
{
    protected override async ValueTask DisposeAsyncCore()
    {
        // The base layer is torn down before the renderer it feeds tiles to.
        await base.DisposeAsyncCore();
        await Renderer.DisposeAsync();
    }

    public RenderImageTileLayer(string id, int tileSize, IImageTileRenderer renderer,
        IWriteableBitmapPool writeableBitmapPool, bool caching = false)
        : base(id, tileSize, caching, writeableBitmapPool)
    {
        Renderer = renderer;
    }

    public IImageTileRenderer Renderer { get; }

    public override void RefreshTiles()
    {
        UpdateVisibleTiles(true);
    }

    protected override void OnTilesChanged(List<IRef<ITile>> tilesCreated, List<IRef<ITile>> tilesDropped)
    {
        // The base bookkeeping runs first, then the renderer sees the same created and dropped
        // lists.
        base.OnTilesChanged(tilesCreated, tilesDropped);

        Renderer.TilesChanged(tilesCreated, tilesDropped);
    }
}
