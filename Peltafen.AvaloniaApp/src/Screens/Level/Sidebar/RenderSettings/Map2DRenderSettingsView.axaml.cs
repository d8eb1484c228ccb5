/*
 * Avalonia user control whose constructor just loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;

public partial class Map2DRenderSettingsView : UserControl
{
    public Map2DRenderSettingsView()
    {
        InitializeComponent(true);
    }
}
