/*
 * A panel that tells Avalonia it scrolls logically, reporting a fixed 10000 by 10000 extent and a
 * 100 by 100 viewport; Offset is only stored, and RaiseScrollInvalidated lets callers notify
 * listeners of ScrollInvalidated.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;

namespace Peltafen.AvaloniaApp.Screens.Map;

public class LogicalScrollable : Panel, ILogicalScrollable
{
    public bool BringIntoView(Control target, Rect targetRect)
    {
        // Returning false reports the request as not handled.
        return false;
    }

    public Control? GetControlInDirection(NavigationDirection direction, Control? from)
    {
        return null;
    }

    public void RaiseScrollInvalidated(System.EventArgs e)
    {
        ScrollInvalidated?.Invoke(this, e);
    }

    public Size Extent { get; } = new(10000, 10000);
    public Size Viewport { get; } = new(100, 100);
    public Vector Offset { get; set; }
    /// <summary>
    /// Line steps of 1 and page steps of 10, in the same units as Extent and Offset.
    /// </summary>
    public Size ScrollSize => new(1, 1);
    public Size PageScrollSize => new(10, 10);
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }

    public bool IsLogicalScrollEnabled => true;
    public event System.EventHandler? ScrollInvalidated;
}
