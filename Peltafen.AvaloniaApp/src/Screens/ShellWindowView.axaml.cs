using Avalonia.Controls;

namespace Peltafen.AvaloniaApp.Screens;

public partial class ShellWindowView : Window
{
    public static ShellWindowView Instance { get; private set; }

    public ShellWindowView()
    {
        Instance = this;
        InitializeComponent();
    }
}
