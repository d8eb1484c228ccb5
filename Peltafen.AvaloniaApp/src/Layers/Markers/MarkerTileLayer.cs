using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;

namespace Peltafen.AvaloniaApp.Layers;

/// <summary>A tile layer of <see cref="MarkerTile"/>s (players, entities): each tile finds the markers in its area.</summary>
public class MarkerTileLayer(string id, int tileSize, Func<TileKey, MarkerTile> createTile) : TileLayer(id, tileSize, createTile);

/// <summary>Shows each marker tile's markers at their locations.</summary>
public class MarkerTileLayerView(IMap map, MarkerTileLayer layer) : ControlTileLayerViewBase(map, layer)
{
    /// <summary>
    /// The cast holds because this layer's tile factory returns MarkerTile.
    /// </summary>
    protected override Control CreateTileControl(Peltafen.Common.IRef<ITile> tile) => new ItemsTileControl(tile.Item)
    {
        ClipToBounds = false, // an ItemsControl clips; a marker near the tile's edge reaches into the next tile
        ItemsSource = ((MarkerTile)tile.Item).Markers,
        ItemsPanel = new FuncTemplate<Panel?>(() => new TileItemsPanel())
    };
}
