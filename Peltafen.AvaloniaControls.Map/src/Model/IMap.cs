using System.ComponentModel;
using Avalonia;
using Avalonia.Collections;

namespace Peltafen.AvaloniaControls.Map.Model;

public interface IMap : INotifyPropertyChanged, IDisposable
{
    MapContentLocation ContentLocation { get; set; }
    ContentViewport ContentViewport { get; }
    View.MapViewport? MapViewport { get; }
    int ZoomLevel { get; }
    IAvaloniaList<ILayer> Layers { get; }
    Point? ClickContentLocation { get; set; }
    Point? LeftClickContentLocation { get; set; }
    Point? RightClickContentLocation { get; set; }
    Point BlockToContentLocation(Point blockLocation, double y);
    Point GetScrollerPosition();
    void SetScrollerPosition(Point point);
}

/// <summary>The control that shows a map; the layer views find it among their ancestors.</summary>
public interface IMapControl
{
    View.MapViewport MapViewport { get; }
}

/// <summary>An item placed on the map at a content location.</summary>
public interface IHaveLocation
{
    Point ContentLocation { get; }
}

public interface ITileItemViewModel : IHaveLocation
{
    bool AlignInsideTile { get; }
}

public enum LightDarkStyle
{
    Light,
    Dark
}
