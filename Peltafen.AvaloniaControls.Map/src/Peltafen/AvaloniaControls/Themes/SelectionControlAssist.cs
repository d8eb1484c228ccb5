/*
 * Declares a double attached property that can be set on Buttons, read and written through the
 * paired static getter and setter.
 */
using Avalonia;
using Avalonia.Controls;

namespace Peltafen.AvaloniaControls.Themes;

public static class SelectionControlAssist
{
    public static readonly AvaloniaProperty<double> SizeProperty =
        AvaloniaProperty.RegisterAttached<Button, double>("Size",
            typeof(SelectionControlAssist));
        
    public static double GetSize(Button element)
    {
        // The cast relies on the property being registered as double.
        return (double)element.GetValue(SizeProperty);
    }

    public static void SetSize(Button element, double checkBoxSize)
    {
        element.SetValue(SizeProperty, checkBoxSize);
    }
}
