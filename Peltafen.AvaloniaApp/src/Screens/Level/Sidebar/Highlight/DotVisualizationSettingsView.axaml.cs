/*
 * Code-behind for the dot visualization settings view, which loads its markup when constructed.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public partial class DotVisualizationSettingsView : UserControl
{
    public DotVisualizationSettingsView()
    {
        InitializeComponent();
    }
}
