/*
 * Turns pointer input into map clicks and inertial panning. The InertialScroller reads and writes
 * its position through the map's GetScrollerPosition and SetScrollerPosition, which work in view
 * space, so the GoTo methods map content points through ContentToView before ScrollTo. A pointer
 * down records its content location in ClickContentLocation and in the left or right click
 * property, then starts the scroller. Pointer up ends the scroll and clears ClickContentLocation.
 */
using System;
using Avalonia;
using ReactiveUI;
using Peltafen.AvaloniaControls.Map.InertialScroll;

namespace Peltafen.AvaloniaControls.Map.Model;

public class NavigationLayer : Layer, IMapNavigation
{
    private readonly InertialScroller _scroller;

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        _scroller.Dispose();
    }

    public NavigationLayer(string id) : base(id)
    {
        _scroller = new InertialScroller(GetScrollerPosition, SetScrollerPosition);
    }

    private void SetScrollerPosition(Point point)
    {
        Map?.SetScrollerPosition(point);
    }

    private Point GetScrollerPosition()
    {
        // With no map attached, the scroller sees the origin.
        return Map?.GetScrollerPosition() ?? new Point(0, 0);
    }

    public bool IsPanning => _scroller.IsPanning;

    public void StopScrolling()
    {
        _scroller.StopScrolling();
    }


    public void OnPointerDown(Point position)
    {
        if (Map == null) return;
        var c = GetPointerContentLocation(position);
        Map.ClickContentLocation = c;
        Map.LeftClickContentLocation = c;
        _scroller.MouseDown(position);
    }

    public void OnOtherPointerDown(Point position)
    {
        if (Map == null) return;
        var c = GetPointerContentLocation(position);
        Map.ClickContentLocation = c;
        Map.RightClickContentLocation = c;
        _scroller.OtherMouseDown(position);
    }

    public void OnPointerMove(Point position)
    {
        if (Map == null) return;
        
        _scroller.MouseMove(position);
    }

    public void OnPointerUp(Point position)
    {
        _scroller.MouseUp(position);
        Map!.ClickContentLocation = null;
    }

    public void OnPointerLeave()
    {
        var map = Map;
        if (map == null) return;
    }

    public void GoToBlockLocation(Point blockLocation, TimeSpan timeSpan)
    {
        if (Map == null) return;
        // Block locations are first converted to content, then share the view-space conversion
        // with GoToContentLocation.
        var cp = Map.BlockToContentLocation(blockLocation, 62);
        _scroller.ScrollTo(cp.Transform(Map.ContentViewport.ContentToView), timeSpan);
    }

    public void GoToContentLocation(Point contentLocation, TimeSpan timeSpan)
    {
        if (Map == null) return;
        _scroller.ScrollTo(contentLocation.Transform(Map.ContentViewport.ContentToView), timeSpan);
    }

    public void GoToBlockLocation(Point blockLocation)
    {
        // The default animation length is 0.6 seconds.
        GoToBlockLocation(blockLocation, TimeSpan.FromSeconds(0.6));
    }

    private Point? GetPointerContentLocation(Point position)
    {
        if (Map?.ContentViewport is { } vp)
        {
            // Undoes BlockToViewport's subtraction of the viewport top-left before mapping to
            // content; returns null when no map is attached.
            var point = position + vp.ViewportRect.TopLeft;
            return point.Transform(Map.ContentViewport.ViewToContent);
        }

        return null;
    }
}
