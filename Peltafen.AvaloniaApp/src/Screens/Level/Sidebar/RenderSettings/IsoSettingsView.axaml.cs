/*
 * Avalonia user control whose constructor builds its visual content from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;

public class MapIsoRenderSettingsView : UserControl
{
    public MapIsoRenderSettingsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loading into this instance fills it with the controls that the XAML declares for this class.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
