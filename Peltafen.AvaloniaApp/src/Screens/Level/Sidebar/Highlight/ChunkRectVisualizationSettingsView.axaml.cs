/*
 * User control whose content comes entirely from its AXAML markup.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight
{
    public partial class ChunkRectVisualizationSettingsView : UserControl
    {
        public ChunkRectVisualizationSettingsView()
        {
            // Without this call the control stays empty.
            InitializeComponent();
        }
    }
}
