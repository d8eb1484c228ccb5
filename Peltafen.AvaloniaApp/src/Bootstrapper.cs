using Avalonia.Controls;
using Avalonia.Input.Platform;
using Caliburn.Micro;
using DynamicModel.Idm;
using Microsoft.Extensions.DependencyInjection;
using Peltafen.AvaloniaApp.Layers;
using Peltafen.AvaloniaApp.Services;
using Peltafen.AvaloniaApp.Services.Libraries;
using Peltafen.AvaloniaApp.Screens;
using Peltafen.AvaloniaApp.Screens.Browser;
using Peltafen.AvaloniaApp.Screens.Level;
using Peltafen.AvaloniaApp.Screens.Main;
using Peltafen.AvaloniaApp.Screens.Settings;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;
using Peltafen.AvaloniaApp.Services.Jobs;
using Peltafen.Project;
using ReactiveUI;

namespace Peltafen.AvaloniaApp;

// The container behind Caliburn's IoC.Get: built at the start, it serves the program's services and view models.
public static class Bootstrapper
{
    public static IServiceProvider Start(string? settingsPath = null)
    {
        var services = new ServiceCollection()
            .AddSingleton<IMessageBus>(MessageBus.Current)
            .AddSingleton(GuiSettings.Load(settingsPath ?? GuiSettings.DefaultPath))
            .AddSingleton(CreateFactory())
            .AddSingleton<ILibrary, Library>()
            .AddSingleton<IClipboard>(_ => TopLevel.GetTopLevel(ShellWindowView.Instance)!.Clipboard!)
            .AddSingleton<ShellViewModel>()
            .AddTransient<GlobalSettingsViewModel>()
            .AddTransient<JavaSettingsViewModel>()
            .AddTransient<BedrockSettingsViewModel>()
            .AddTransient<HytaleSettingsViewModel>()
            .AddSingleton<IBackgroundJobManager, BackgroundJobManager>()
            .AddTransient<ChunkRectVisualizationSettingsViewModel>()
            .AddTransient<HighlightListViewModel>()
            .AddTransient<BlockListViewModel>()
            .AddTransient<Map2DRenderSettingsViewModel>()
            .AddSingleton<BrowserViewModel>()
            .AddTransient<LevelViewModel>()
            .AddSingleton<MarkerImageProvider>()
            .AddTransient<EntityLocationViewModel>()
            .AddTransient<ManyMarkersViewModel>()
            .AddTransient<PlayerLocationViewModel>()
            .AddTransient<MapIsoRenderSettingsViewModel>();
        // IItemIconRegistry is not registered: nothing asks for it and no IItemIconProvider is written.
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        IoC.GetInstance = (type, _) => provider.GetRequiredService(type);
        return provider;
    }

    public static IFactory CreateFactory() => ModelFactory.Create(typeof(Bootstrapper).Assembly);
}
