using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Map;

public partial class ScrollBackToolbarView : UserControl
{
    public ScrollBackToolbarView()
    {
        InitializeComponent();
    }
}
