using Avalonia.LogicalTree;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.View;

/// <summary>A layer view whose <see cref="EntityLayerPanel"/>s place their items at the items' content locations.</summary>
public class EntityLayerView(IMap map, ILayer layer) : PanelLayerView(map, layer)
{
    public override void ViewportChanged()
    {
        base.ViewportChanged();
        foreach (var panel in this.GetLogicalDescendants().OfType<EntityLayerPanel>())
            panel.ViewportChanged();
    }
}
