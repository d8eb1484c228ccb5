using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Map;

public partial class ZoomToolbarView : UserControl
{
    public ZoomToolbarView()
    {
        InitializeComponent();
    }
}
