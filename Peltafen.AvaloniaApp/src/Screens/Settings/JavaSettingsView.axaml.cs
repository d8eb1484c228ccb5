/*
 * Code-behind for the Java settings view, which only loads its XAML markup.
 */
using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens.Settings;

public partial class JavaSettingsView : UserControl
{
	public JavaSettingsView()
	{
		InitializeComponent();
	}
}
