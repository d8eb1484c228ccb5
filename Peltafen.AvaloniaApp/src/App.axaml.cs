using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Caliburn.Micro;
using Material.Icons;
using Peltafen.AvaloniaApp.Screens;
using Peltafen.AvaloniaApp.Screens.Main;
using Serilog;

namespace Peltafen.AvaloniaApp;

public partial class App : Application
{
    // Icon images the views name: Material ones from Material.Icons, the others (not served) a blank placeholder.
    // by name: some kinds share their value with another name, which their ToString gives
    private static readonly string[] MaterialIcons = ["Grid", "LayersOutline", "MapMarkerOutline", "ChevronDown"];

    private static readonly string[] MissingIcons =
        ["BoxIcons.RegularBullseye", "BoxIcons.RegularUser", "BoxIcons.RegularGroup", "BoxIcons.RegularCog", "JamIcons.Sun"];

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Bootstrapper.Start();
        this.RegisterConventionDataTemplates();
        this.RegisterDynamicViewLocator();

        this.TryGetResource("ThemeForegroundBrush", ActualThemeVariant, out var brush);
        foreach (var name in MaterialIcons)
            Resources["Material." + name] = new DrawingImage(new GeometryDrawing { Geometry = StreamGeometry.Parse(MaterialIconDataProvider.GetData(Enum.Parse<MaterialIconKind>(name))), Brush = (IBrush?)brush });
        foreach (var key in MissingIcons)
            Resources[key] = new DrawingImage(new GeometryDrawing { Geometry = new RectangleGeometry(new Rect(0, 0, 24, 24)), Brush = Brushes.Transparent });
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var shell = IoC.Get<ShellViewModel>();
            var window = new ShellWindowView { DataContext = shell };
            desktop.MainWindow = window;
            Task? closing = null; // the shell closes with its level screen (its tile cache writes its information) before the window
            window.Closing += async (_, e) =>
            {
                if (closing is { IsCompleted: true })
                    return;
                e.Cancel = true;
                if (closing != null)
                    return;
                await (closing = shell.DeactivateAsync(true));
                window.Close();
            };
            await shell.ActivateAsync();
            Log.Information("Settings file: {Path}", GuiSettings.DefaultPath);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
