/*
 * Code-behind that only loads the browser's markup.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Browser;

public partial class BrowserView : UserControl
{
    public BrowserView()
    {
        // Loads the XAML.
        InitializeComponent();
    }
}
