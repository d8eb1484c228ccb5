/*
 * Code-behind that only loads the marker's markup.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Layers;

public partial class LocationMarkerView : UserControl
{
    public LocationMarkerView()
    {
        // Loads the XAML.
        InitializeComponent();
    }
}
