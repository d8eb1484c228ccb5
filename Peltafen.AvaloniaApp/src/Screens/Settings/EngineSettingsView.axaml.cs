/*
 * Avalonia user control whose content comes only from loading its XAML markup during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Peltafen.AvaloniaApp.Screens.Settings;

public class EngineSettingsView : UserControl
{
    public EngineSettingsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
