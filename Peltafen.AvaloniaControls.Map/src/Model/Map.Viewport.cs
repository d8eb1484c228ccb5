using Avalonia;
using ReactiveUI.SourceGenerators;
using Peltafen.AvaloniaControls.Map.View;

namespace Peltafen.AvaloniaControls.Map.Model;

public partial class Map
{
    private Size _viewSize;
    private double _dpiScale = 1;

    /// <summary>The viewport of the map control; layers follow it.</summary>
    [Reactive] public partial MapViewport? MapViewport { get; private set; }

    /// <summary>Called by the map control when its size or scaling changes.</summary>
    public void SetViewportSize(Size viewSize, double dpiScale)
    {
        _viewSize = viewSize;
        _dpiScale = dpiScale;
        UpdateViewport();
    }

    public virtual Vector GetScrollOffset()
    {
        return new Vector(ContentLocation.Location.X - ContentBounds.Left + ContentViewport.ContentRect.Width / 2,
            ContentLocation.Location.Y - ContentBounds.Top + ContentViewport.ContentRect.Height / 2);
    }

    private void UpdateViewport()
    {
        var c = ContentLocation;
        ContentViewport = ContentViewport.Create(c.Location, c.ZoomLevel, _viewSize * _dpiScale);
        MapViewport = new MapViewport(c.Location, c.ZoomLevel, _viewSize, _dpiScale);
    }
}
