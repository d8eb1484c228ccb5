namespace Peltafen.AvaloniaApp.Screens.Map;

// The map's zoom buttons and level.
public class ZoomToolbarViewModel(MapViewModel mapViewModel)
{
    public MapViewModel MapViewModel { get; } = mapViewModel;
}
