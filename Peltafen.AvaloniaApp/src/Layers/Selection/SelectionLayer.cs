/*
 * Holds the map selection in block coordinates and keeps it aligned to the grid chosen by
 * CoordinateType. Every assignment to SelectionBlockRect is snapped, and changing the coordinate
 * type re-snaps the current selection.
 */
using ReactiveUI;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Export;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Geometry;
using Layer = Peltafen.AvaloniaControls.Map.Model.Layer;

namespace Peltafen.AvaloniaApp.Layers.Selection;

public class SelectionLayer : Layer
{
    private CoordinateType _coordinateType;

    private BlockRect _selectionBlockRect = new(0, 0, 100, 100);

    public SelectionLayer(string id, WorldMetrics worldMetrics) : base(id)
    {
        WorldMetrics = worldMetrics;
    }

    public WorldMetrics WorldMetrics { get; }

    public CoordinateType CoordinateType
    {
        get => _coordinateType;
        set
        {
            // The new type is stored first so that the Snap call below uses the new grid, not the
            // old one.
            this.RaiseAndSetIfChanged(ref _coordinateType, value);

            SelectionBlockRect = Snap(SelectionBlockRect);
        }
    }

    private BlockRect Snap(BlockRect rect)
    {
        // Edges are aligned by converting to chunk or region coordinates and back to blocks. For
        // any other coordinate type the rect passes through unchanged.
        return CoordinateType switch
        {
            CoordinateType.Chunk => rect.ToChunkRect(WorldMetrics).ToBlockRect(WorldMetrics),
            CoordinateType.Region => rect.ToRegionRect(WorldMetrics).ToBlockRect(WorldMetrics),
            _ => rect
        };
    }

    public BlockRect SelectionBlockRect
    {
        get => _selectionBlockRect;
        set
        {
            // Snapping happens before the equality check, so a value that snaps to the current
            // rect raises no change notification.
            value = Snap(value);

            this.RaiseAndSetIfChanged(ref _selectionBlockRect, value);
        }
    }
}
