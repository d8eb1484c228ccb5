/*
 * Code-behind for the Hytale settings view; it only loads the markup.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Settings
{
	public partial class HytaleSettingsView : UserControl
	{
		public HytaleSettingsView()
		{
			InitializeComponent();
		}
	}
}
