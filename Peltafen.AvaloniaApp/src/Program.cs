/*
 * Sets up logging so that each event at Information level or above is sent on the message bus,
 * which is resolved through IoC for every event. It then initializes compression and runs the
 * Avalonia desktop app built by BuildAvaloniaApp, the same builder the designer uses. Any
 * exception that escapes startup or the run loop is written to a crash log beside the executable
 * and then rethrown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Svg.Skia;
using Caliburn.Micro;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Primitives;
using Serilog;
using Serilog.Events;

namespace Peltafen.AvaloniaApp;

class Program
{
    // For Designer
    public static AppBuilder BuildAvaloniaApp()
    {
        // Ensure Avalonia.Svg.Skia is loaded so Svg.Image works in XAML-parsed views.
        GC.KeepAlive(typeof(SvgImageExtension).Assembly);

        return AppBuilder.Configure<App>()
                         .UsePlatformDetect()
                         .UseReactiveUI(_ => { })
                         .AfterPlatformServicesSetup(b =>
                         {
                         });
    }

    [STAThread]
    public static void Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Observers(events =>
                events
                    .Do(e => IoC.Get<IMessageBus>().SendMessage(e))
                    .SubscribePrimitives(),
                LogEventLevel.Information)
            .CreateLogger();

        try
        {
            // Runs before the app is built, so compression is ready before any view or service
            // starts.
            CompressionInitializer.InitializeCompression();
            // The app exits when the main window closes, even if other windows are still open.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);
        }
        catch (Exception ex)
        {
            // WriteAllText replaces the file, so only the latest crash is kept.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "peltafen.crashlog.txt"), ex.ToString());
            throw;
        }
    }
}
