using Avalonia;

namespace Peltafen.AvaloniaControls.Map.InertialScroll;

/// <summary>What the map control forwards pointer input to, and what moves the map to a location.</summary>
public interface IMapNavigation
{
    bool IsPanning { get; }
    void StopScrolling();
    void OnPointerDown(Point position);
    void OnOtherPointerDown(Point position);
    void OnPointerMove(Point position);
    void OnPointerUp(Point position);
    void OnPointerLeave();
    void GoToBlockLocation(Point blockLocation);
    void GoToBlockLocation(Point blockLocation, TimeSpan timeSpan);
    void GoToContentLocation(Point contentLocation, TimeSpan timeSpan);
}
