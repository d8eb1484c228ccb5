/*
 * Thumb subtype used for the selection resize handles; it adds no behavior of its own.
 */
using Avalonia.Controls.Primitives;

namespace Peltafen.AvaloniaApp.Layers.Selection;

public class SelectionLayerThumb : Thumb
{
    public SelectionLayerThumb()
    {
    }
}
