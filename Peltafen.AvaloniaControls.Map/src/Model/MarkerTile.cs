using Avalonia.Collections;

namespace Peltafen.AvaloniaControls.Map.Model;

/// <summary>A tile holding the markers (view models with a location) that fall in it.</summary>
public class MarkerTile(TileKey tileKey, int tileSize) : Tile(tileKey, tileSize)
{
    public AvaloniaList<IHaveLocation> Markers { get; } = new();
}
