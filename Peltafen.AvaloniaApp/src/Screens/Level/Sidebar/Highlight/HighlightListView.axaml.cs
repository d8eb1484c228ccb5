/*
 * Code-behind for the highlight list view, which loads its markup when constructed.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;

public partial class HighlightListView : UserControl
{
    public HighlightListView()
    {
        InitializeComponent();
    }
}
