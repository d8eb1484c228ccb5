/*
 * Code-behind for the top bar view, which loads its markup when constructed.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level;

public partial class TopBarView : UserControl
{
    public TopBarView()
    {
        InitializeComponent();
    }
}
