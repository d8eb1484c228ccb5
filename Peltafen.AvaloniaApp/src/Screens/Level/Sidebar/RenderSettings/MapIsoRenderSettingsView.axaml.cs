using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;

/// <summary>
/// Interaction logic for MapIsoRenderSettingsView.axaml
/// </summary>
public partial class MapIsoRenderSettingsView : UserControl
{
}
