/*
 * Builds each tile of this layer as an AvaloniaImageTile of the layer's tile size and turns image
 * or completion changes on visible tiles into a content-changed notification.
 */
using System.ComponentModel;
using Avalonia.Threading;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.Model;

public class AvaloniaImageTileLayer : TileLayerBase
{
    private readonly IWriteableBitmapPool _writeableBitmapPool;

    public AvaloniaImageTileLayer(string id, int tileSize, IWriteableBitmapPool writeableBitmapPool)
        : base(id, tileSize)
    {
        _writeableBitmapPool = writeableBitmapPool;
    }

    protected override ITile CreateTile(TileKey tileKey)
    {
        return new AvaloniaImageTile(tileKey, TileSize);
    }

    protected override void VisibleTilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ITile.Image) || e.PropertyName == nameof(ITile.IsFinished))
        {
            // Post queues OnContentChanged on the Avalonia UI thread, so listeners run there even
            // when a tile raises the change on another thread.
            Dispatcher.UIThread.Post(OnContentChanged);
        }
    }
}
