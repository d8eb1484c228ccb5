/*
 * Code-behind for the level screen's view, which loads its markup when constructed.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level;

public partial class LevelView : UserControl
{
    public LevelView()
    {
        InitializeComponent();
    }
}
