/*
 * Code-behind for the biome finder settings view, which loads its markup when constructed.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public partial class BiomeFinderDataSourceSettingsView : UserControl
{
    public BiomeFinderDataSourceSettingsView()
    {
        InitializeComponent();
    }
}
