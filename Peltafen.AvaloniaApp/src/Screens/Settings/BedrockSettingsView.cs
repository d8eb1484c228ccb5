/*
 * A user control whose constructor loads its XAML markup; passing false to InitializeComponent
 * skips that load.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Peltafen.AvaloniaControls;

namespace Peltafen.AvaloniaApp.Screens.Settings
{
    public class BedrockSettingsView : UserControl
    {
        public BedrockSettingsView()
        {
            this.InitializeComponent(true);
        }
        
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
