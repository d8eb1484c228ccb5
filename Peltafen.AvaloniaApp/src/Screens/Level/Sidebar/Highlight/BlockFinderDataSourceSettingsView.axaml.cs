/*
 * Code-behind for the block finder settings view, which loads its markup when constructed.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public partial class BlockFinderDataSourceSettingsView : UserControl
{
    public BlockFinderDataSourceSettingsView()
    {
        InitializeComponent();
    }
}
