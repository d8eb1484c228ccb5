using Avalonia.Layout;

namespace Peltafen.AvaloniaControls.Map.View;

public static class LayoutExtensions
{
    /// <summary>The scaling of the window the control is in (device pixels per layout unit); 1 when it is in none.</summary>
    public static double GetLayoutScaling(this Layoutable control) => LayoutHelper.GetLayoutScale(control);
}
