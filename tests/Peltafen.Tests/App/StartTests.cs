/*
 * Sets up the headless Avalonia app that the app tests run in, and checks the start-up container,
 * the persisted settings, the factory-made models and the shell window. TestApp builds the
 * program's App on the headless platform with ReactiveUI and points ReactiveUI's main-thread
 * scheduler at the UI dispatcher, which the tests then pump with RunJobs. StartTests' static
 * constructor starts the session before any test; SidebarTests forces that constructor too, so
 * whichever class runs first sets the app up. The tests calling Bootstrapper.Start share one
 * global container, so the App collection runs them one after another.
 */
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Headless;
using Avalonia.Threading;
using Caliburn.Micro;
using DialogHostAvalonia;
using DynamicModel.Idm;
using Peltafen.AvaloniaApp;
using Peltafen.AvaloniaApp.Screens;
using Peltafen.AvaloniaApp.Screens.Browser;
using Peltafen.AvaloniaApp.Screens.Main;
using Peltafen.AvaloniaApp.Screens.Settings;
using Peltafen.AvaloniaApp.Services.Libraries;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Builder;
using Serilog.Events;
using Serilog.Parsing;

[assembly: AvaloniaTestApplication(typeof(Peltafen.Tests.App.TestApp))]

namespace Peltafen.Tests.App;

public static class TestApp
{
    // The program's App (its views, styles and icons) with ReactiveUI, as Program builds it, on the headless platform drawing with
    // Skia as the program does; ReactiveUI's UI scheduler is the session's dispatcher
    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.SkiaApplicationExtensions.UseSkia(Avalonia.AppBuilder.Configure<Peltafen.AvaloniaApp.App>())
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).UseReactiveUI(_ => { })
            .AfterSetup(_ => RxSchedulers.MainThreadScheduler = ReactiveUI.Primitives.Concurrency.AvaloniaScheduler.For(Dispatcher.UIThread));
}

// The tests that start the program share its one container (Bootstrapper.Start), so they run one after another
[Collection("App")]
public class StartTests
{
    private static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(StartTests).Assembly);

    /// <summary>
    /// Dispatching a no-op and blocking on it starts the session, and with it the app setup, before
    /// any test body runs.
    /// </summary>
    static StartTests() => Session.Dispatch(() => true, CancellationToken.None).Wait();

    /// <summary>
    /// A fresh folder per call gives every test its own settings file.
    /// </summary>
    private static string NewSettingsPath() => Path.Combine(Path.GetTempPath(), "peltafen-" + Guid.NewGuid().ToString("N"), "settings.json");

    [Fact]
    public void ContainerServesTheViewModels()
    {
        Bootstrapper.Start(NewSettingsPath());

        Assert.Same(MessageBus.Current, IoC.Get<IMessageBus>());
        // The shell view model is a single instance in the container.
        Assert.Same(IoC.Get<ShellViewModel>(), IoC.Get<ShellViewModel>());
        Assert.NotNull(IoC.Get<GlobalSettingsViewModel>());
        Assert.NotNull(IoC.Get<BedrockSettingsViewModel>());
        var java = IoC.Get<JavaSettingsViewModel>();
        // Each request for the Java settings view model makes a new one, yet they all share the
        // single GuiSettings instance checked below.
        Assert.NotSame(java, IoC.Get<JavaSettingsViewModel>());
        Assert.Same(java.GuiSettings, IoC.Get<HytaleSettingsViewModel>().GuiSettings);
        Assert.Same(java.GuiSettings, IoC.Get<GuiSettings>());
        Assert.NotNull(IoC.Get<ILibrary>().Heightmaps);
    }

    [Fact]
    public void ChangedSettingIsReadBackAfterRestart()
    {
        var path = NewSettingsPath();
        var settings = GuiSettings.Load(path);
        // These are the defaults of a settings file that does not exist yet.
        Assert.True(settings.ShowMarkers);
        Assert.Null(settings.ChunkProcessorCount);

        settings.JavaInstallationPath = "/opt/minecraft";
        settings.ShowMarkers = false;

        // No explicit save is called, so the assertions below show that each property change is
        // written to the file at once.
        var reloaded = GuiSettings.Load(path);
        Assert.Equal("/opt/minecraft", reloaded.JavaInstallationPath);
        Assert.False(reloaded.ShowMarkers);
    }

    [Fact]
    public void FactoryModelsNotifyAndCreateTheirCollections()
    {
        var factory = Bootstrapper.CreateFactory();
        var folder = factory.Create<IRegisteredFolder>();
        var changed = new List<string?>();
        ((INotifyPropertyChanged)folder).PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        folder.PathName = "/saves";
        // Setting the property raises exactly one change notification, carrying its name.
        Assert.Equal(["PathName"], changed);

        var browserSettings = factory.Create<IBrowserSettings>();
        // The factory creates the model's collections, so Add works without setting them first.
        browserSettings.RegisteredFolders.Add(folder);
        Assert.Same(folder, Assert.Single(browserSettings.RegisteredFolders));
    }

    [Fact]
    public Task ShellShowsLogEventsAndOpensAndClosesTheSettingsDialog() => Session.Dispatch(async () =>
    {
        Bootstrapper.Start(NewSettingsPath());
        var shell = IoC.Get<ShellViewModel>();
        var window = new ShellWindowView { DataContext = shell };
        window.Show();
        await shell.ActivateAsync();

        IoC.Get<IMessageBus>().SendMessage(new LogEvent(new DateTimeOffset(2024, 1, 2, 13, 14, 15, TimeSpan.Zero), LogEventLevel.Warning, null,
            new MessageTemplateParser().Parse("Found {Count} worlds"), [new LogEventProperty("Count", new ScalarValue(3))]));
        Dispatcher.UIThread.RunJobs();
        // Each log event becomes one line: the time, a three-letter level, the message with its
        // properties rendered, then a newline.
        Assert.Equal("[13:14:15 WRN] Found 3 worlds\n", shell.LogDocument.Text);

        // The shell window's content is the dialog host that shows the settings.
        var host = Assert.IsType<DialogHost>(window.Content);
        ((ICommand)shell.OpenSettingsCommand).Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(host.IsOpen);
        var settings = Assert.IsType<GlobalSettingsViewModel>(host.DialogContent);
        // The settings dialog has three tree items and opens on the Java page.
        Assert.Equal(3, settings.TreeItems.Count);
        Assert.IsType<JavaSettingsViewModel>(settings.ActiveItem);

        ((ICommand)settings.CloseCommand).Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(host.IsOpen);
        // Closing the dialog also deactivates its view model.
        Assert.False(settings.IsActive);
        await shell.DeactivateAsync(true); // no longer opens the worlds of the tests after
        window.Close();
        return true;
    }, CancellationToken.None);
}
