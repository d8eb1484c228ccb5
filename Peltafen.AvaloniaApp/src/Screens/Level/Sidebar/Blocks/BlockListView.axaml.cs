/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks
{
    public partial class BlockListView : UserControl
    {
        public BlockListView()
        {
            // Without this call the control shows none of its markup content.
            InitializeComponent();
        }
    }
}
