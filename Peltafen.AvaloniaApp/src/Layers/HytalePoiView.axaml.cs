/*
 * Code-behind for a user control whose only work is loading its declared layout.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Layers;

public partial class HytalePoiView : UserControl
{
    public HytalePoiView()
    {
        InitializeComponent();
    }
}
