/*
 * Picks a view control for a layer by its runtime type.
 */
using Avalonia.Controls;
using Peltafen.AvaloniaApp.Layers.DebugInfo;
using Peltafen.AvaloniaApp.Layers.Isometric;
using Peltafen.AvaloniaApp.Layers.Selection;
using Peltafen.AvaloniaApp.Layers.WorldBorder;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;

namespace Peltafen.AvaloniaApp.Layers;

/// <summary>The view of each overlay layer of the level screen's map (image tile layers are drawn by the map control).</summary>
public static class LayerViews
{
    /// <summary>
    /// A layer of any other type gets null, meaning it gets no separate view control.
    /// </summary>
    public static Control? Create(IMap map, ILayer layer) => layer switch
    {
        IsoImageTileLayer l => new IsoImageTileLayerView(map, l),
        WorldBorderLayer l => new WorldBorderLayerView(map, l),
        MarkersLayer l => new MarkersLayerView(map, l),
        MarkerTileLayer l => new MarkerTileLayerView(map, l),
        SelectionLayer l => new SelectionLayerView(map, l),
        SingleSelectionLayer l => new SingleSelectionLayerView(map, l),
        DebugLayer l => new DebugLayerView(map, l),
        GridLayer l => new GridLayerView(map, l),
        RulerLayer l => new RulerLayerView(map, l),
        _ => null
    };
}
