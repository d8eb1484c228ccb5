using Avalonia.Controls;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.View;

/// <summary>
/// An ItemsControl that belongs to a tile.
/// </summary>
public class ItemsTileControl(ITile tile) : ItemsControl
{
    public ITile Tile { get; } = tile;

    protected override Type StyleKeyOverride => typeof(ItemsControl);
}
