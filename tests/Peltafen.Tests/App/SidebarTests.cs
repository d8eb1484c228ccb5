/*
 * Drives the level sidebars' view models and views against a map opened on the test world, then
 * checks the effect of each setting on the map's settings and on freshly rendered pixels.
 * OpenMapAsync opens the overworld as a WorkspaceMap, and RenderAsync renders a block rect with
 * that map's current state. UntilAsync pumps the UI dispatcher until a condition holds, so
 * reactive updates scheduled on it can land. Every test runs inside the shared headless session
 * and builds its own map from Bootstrapper.CreateFactory.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using ReactiveUI.Avalonia;
using ReactiveUI.Builder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.AvaloniaApp;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Blocks;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.Highlight;
using Peltafen.AvaloniaApp.Screens.Level.Sidebar.RenderSettings;
using Peltafen.AvaloniaApp.Screens.Map;
using Peltafen.AvaloniaApp.Screens.Settings;
using Avalonia.VisualTree;
using Peltafen.AvaloniaApp.Services.Libraries;
using Peltafen.Core.Model.Workspaces.Highlight.Visualizations;
using Peltafen.Core.Processing;
using Peltafen.Core.Render.Terrain;
using Peltafen.Geometry;
using Peltafen.Level.DataSources;
using Peltafen.Project;

namespace Peltafen.Tests.App;

// The level sidebars driven as their views do, on the world of Level/Data/JavaWorld (odd chunk x desert with sand, else plains
// with grass at y=63; a water pool at x 4-7, z 4-7; diamond_ore at 8,12,8 of each chunk).
[Collection("App")]
public class SidebarTests
{
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;
    /// <summary>
    /// Started by the first caller and shared by all tests of the assembly, so the Avalonia app is
    /// set up only once.
    /// </summary>
    private static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SidebarTests).Assembly);

    // ReactiveUI set up once, as StartTests does
    static SidebarTests() => RuntimeHelpers.RunClassConstructor(typeof(StartTests).TypeHandle);

    private static async Task<WorkspaceMap> OpenMapAsync(IFactory factory)
    {
        // The world path must resolve to a readable world; the null-forgiving operator turns a
        // failed load into a NullReferenceException further on.
        var world = (await World.GetWorldAsync(LevelScreenTests.JavaWorldPath(), Log, default))!;
        var level = await WorkspaceLevel.CreateAsync(factory, world);
        var dimension = new WorkspaceDimension(level, await world.GetDimensionAsync("minecraft:overworld", default), Log);
        // The three nulls after the first are the engine files (Java client jar, Bedrock resource
        // pack, Hytale assets), by their position in the last test, so the map renders with no
        // engine files.
        return await WorkspaceMap.CreateAsync(dimension, null, null, null, null, Log, default);
    }

    // renders the rect at a pixel a block with the map's current engines and settings, as the map's tiles do
    private static async Task<Image<Bgra32>> RenderAsync(WorkspaceMap map, BlockRect rect)
    {
        // A fresh service picks up the map's settings as they are at this call, which is why each
        // test renders again after changing a setting.
        using var service = map.CreateTerrainRenderService();
        // The render reports through a callback, and the completion source turns that callback
        // into a task this method can await.
        var done = new TaskCompletionSource<Image<Bgra32>>();
        await service.StartRenderAsync([new TerrainRenderRequest<Bgra32>(rect, 0, default, 1, r =>
        {
            // The pixels are loaded into a new image before the callback returns, so the result
            // does not depend on the callback's buffer; the caller disposes it.
            done.SetResult(SixLabors.ImageSharp.Image.LoadPixelData<Bgra32>(r.DestPixels.Span, r.PixelSize.Width, r.PixelSize.Height));
            return Task.CompletedTask;
        })]);
        // Fails with a TimeoutException after a minute if the callback never runs, instead of
        // hanging the test.
        return await done.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Polls up to 400 times, 25 ms apart (about 10 s), running queued dispatcher jobs before each
    /// wait so bindings and reactive pipelines advance; if the condition is still false, the final
    /// assertion fails the test.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 400 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Assert.True(condition());
    }

    [Fact]
    public Task GradientFromTheLibraryColoursTheHeightmap() => Session.Dispatch(async () =>
    {
        var factory = Bootstrapper.CreateFactory();
        using var map = await OpenMapAsync(factory);
        var vm = new Map2DRenderSettingsViewModel(factory) { WorkspaceMap = map };
        // Activation is what starts the view model reacting to the map's settings, so it must come
        // before the settings change.
        await vm.ActivateAsync();

        map.Settings!.RendererSettings.ColoringMode = ColoringMode.Heightmap;
        map.Settings.RendererSettings.HeightmapGradient = await new Library(factory).Heightmaps.LoadAsync("terrain.json");
        // The heightmap section shows only once the colouring mode is Heightmap and a gradient is
        // loaded; the change reaches the view model through the dispatcher, hence the wait.
        await UntilAsync(() => vm.IsHeightmapSettingsVisible);
        // 320 - (-64) + 1 = 385 pixels wide.
        Assert.Equal(320 - -64 + 1, vm.HeightmapColorsBitmap!.PixelSize.Width); // the preview: a pixel an altitude of the world

        vm.HeightmapShadow = true;
        // Checking one radio option writes both the shadow flag and the shadow mode of the
        // renderer settings.
        Assert.Equal((true, ShadowMode.Heightmap), (map.Settings.RendererSettings.Shadows, map.Settings.RendererSettings.ShadowMode));
        vm.NoShadow = true;
        // Choosing no shadow only clears the flag, so the tile below is coloured by the gradient
        // alone.
        Assert.False(map.Settings.RendererSettings.Shadows);

        using var tile = await RenderAsync(map, new BlockRect(0, 0, 16, 16));
        // Pixel (1,1) lies outside the water pool (x and z 4-7) in chunk 0, which is plains, so it
        // shows grass.
        Assert.Equal(new Bgra32(0xd8, 0xcf, 0x8c), tile[1, 1]); // grass at y=63: the gradient's step at 63
        return true;
    }, CancellationToken.None);

    // the level screen's tab shows the 2D sidebar's view, its shadow choice the map's (none)
    [Fact]
    public Task ShadowChoiceOfTheLevelScreensSidebarShowsTheMapsSetting() => Session.Dispatch(async () =>
    {
        var (shell, level) = await LevelScreenTests.OpenLevelAsync();
        // Waits until the level screen has built its sidebars; the loop below then gives the views
        // time to bind.
        await LevelScreenTests.WaitFor(() => Task.FromResult(level.Sidebars));
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(50);
            Dispatcher.UIThread.RunJobs();
        }

        var window = Peltafen.AvaloniaApp.Screens.ShellWindowView.Instance;
        window.UpdateLayout();
        // Only the first of the four radio buttons is checked.
        Assert.Equal([true, false, false, false], window.GetVisualDescendants().OfType<RadioButton>().Select(r => r.IsChecked == true));
        await shell.DeactivateAsync(true); // no longer opens the worlds of the tests after
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task BlockListShowsTheWorldsBlocksAndCopiesThem() => Session.Dispatch(async () =>
    {
        var factory = Bootstrapper.CreateFactory();
        using var map = await OpenMapAsync(factory);
        var window = new Window();
        window.Show();
        // The clipboard comes from the window's TopLevel, which is why the window is shown first.
        var clipboard = TopLevel.GetTopLevel(window)!.Clipboard!;
        (await RenderAsync(map, new BlockRect(0, 0, 32, 16))).Dispose(); // the map's tiles read the chunks, which registers their blocks
        var vm = new BlockListViewModel(clipboard) { WorkspaceMap = map };
        await vm.ActivateAsync();
        // The list fills asynchronously after activation, so it is polled.
        await UntilAsync(() => vm.ListItems?.Count > 0);
        var names = vm.ListItems!.OfType<BlockItemViewModel>().Select(b => b.Block.Name).ToList();
        Assert.Contains("minecraft:diamond_ore", names);
        Assert.Contains("minecraft:sand", names);

        vm.SearchText = "diamond";
        // The search filters the list down to the single diamond ore entry before copying.
        await UntilAsync(() => vm.ListItems!.Count == 1);
        ((ICommand)vm.CopyBlockNamesCommand).Execute(null);
        // The copy command writes only the names of the listed blocks.
        await UntilAsync(() => clipboard.TryGetTextAsync().Result == "minecraft:diamond_ore");

        vm.SearchText = "sand";
        // Matching the whole sequence ensures sand is the only block left, so the copied text is
        // for it alone.
        await UntilAsync(() => vm.ListItems!.OfType<BlockItemViewModel>().Select(b => b.Block.Name).SequenceEqual(["minecraft:sand"]));
        ((ICommand)vm.CopyBlockNamesAndColorValuesCommand).Execute(null);
        // The colour part's value depends on the renderer, so only its prefix is checked.
        await UntilAsync(() => clipboard.TryGetTextAsync().Result?.StartsWith("minecraft:sand = #") == true);
        window.Close();
        return true;
    }, CancellationToken.None);

    // tapping the chevron of a block with states shows its state rows and hides them again; a state row copies its name with the
    // state in the stylesheets' syntax
    [Fact]
    public Task BlockListChevronTogglesTheStatesAndAStateRowCopiesItsName() => Session.Dispatch(async () =>
    {
        var factory = Bootstrapper.CreateFactory();
        using var map = await OpenMapAsync(factory);
        (await RenderAsync(map, new BlockRect(0, 0, 16, 16))).Dispose();
        var window = new Window { Width = 400, Height = 600 };
        // The search is set before activation so the list opens with water as its only block.
        var vm = new BlockListViewModel(TopLevel.GetTopLevel(window)!.Clipboard!) { WorkspaceMap = map, SearchText = "minecraft:water" };
        window.Content = new BlockListView { DataContext = vm };
        window.Show();
        await vm.ActivateAsync();
        // Waits for both the list item and its realized ListBoxItem, since the chevron exists only
        // once the row is in the visual tree.
        await UntilAsync(() => vm.ListItems?.Count == 1 && window.GetVisualDescendants().OfType<ListBoxItem>().Any());
        window.UpdateLayout();
        // The chevron is the only StackPanel carrying this style class in the view.
        var chevron = window.GetVisualDescendants().OfType<StackPanel>().Single(p => p.Classes.Contains("childverticalcenter"));
        void Tap()
        {
            // The chevron's centre is mapped into window coordinates, because the headless mouse
            // events take positions relative to the window.
            var at = chevron.TranslatePoint(new Rect(chevron.Bounds.Size).Center, window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            window.UpdateLayout();
        }

        Tap();
        // Expanding inserts the block's state rows directly after it, so index 1 is the first
        // state of water.
        var state = Assert.IsType<StateItemViewModel>(vm.ListItems![1]);
        // Waits until each list item has a realized row, so the state's row can be found by its
        // DataContext.
        await UntilAsync(() => window.GetVisualDescendants().OfType<ListBoxItem>().Count() == vm.ListItems.Count);
        // The context menu is attached to the first Grid inside the state's row.
        var row = window.GetVisualDescendants().OfType<ListBoxItem>().Single(i => i.DataContext == state).GetVisualDescendants().OfType<Grid>().First();
        row.ContextMenu!.Open(row);
        row.ContextMenu.Items.OfType<MenuItem>().Single().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The copied text is the block name followed by its state in brackets.
        await UntilAsync(() => window.Clipboard!.TryGetTextAsync().Result == "minecraft:water[level:0]");
        row.ContextMenu.Close();

        Tap();
        // The second tap collapses the states again, leaving only the block.
        Assert.Single(vm.ListItems);
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task BlockFinderHighlightDotsTheDiamondOres() => Session.Dispatch(async () =>
    {
        var factory = Bootstrapper.CreateFactory();
        using var map = await OpenMapAsync(factory);
        var vm = new HighlightListViewModel(factory) { WorkspaceMap = map };
        await vm.ActivateAsync();
        // The command argument names the data source of the new highlight.
        vm.AddCommand.Execute("BlockFinder");
        var item = Assert.Single(vm.Items);
        ((BlockFinderDataSourceSettingsViewModel)item.DataSourceSettings!).Settings!.Expression = "minecraft:diamond_ore";
        var dots = ((DotVisualizationSettingsViewModel)item.VisualizationSettings!).Settings!;
        (dots.Color, dots.Size, dots.FillSize, dots.BorderSize, dots.OutlineSize) = ("#0000ff", 1, 0, 0, 0);

        var saved = Assert.Single(map.Settings!.HighlightSettings.Items);
        // The settings view models write through to the map's settings at once, including the data
        // source expression; the dot visualization is stored as BlockOverlay.
        Assert.Equal(("BlockFinder", "BlockOverlay"), (saved.DataSource, saved.Visualization));
        Assert.Contains("minecraft:diamond_ore", saved.DataSourceSettings);

        using var tile = await RenderAsync(map, new BlockRect(0, 0, 32, 16));
        // The 32-wide rect spans two chunks, so the ore at x 8 and z 8 of chunk 0 lands at (8,8)
        // and that of chunk 1 at (24,8).
        Assert.Equal(new Bgra32(0, 0, 255), tile[8, 8]);
        Assert.Equal(new Bgra32(0, 0, 255), tile[24, 8]);
        // A pixel with no ore keeps its terrain colour.
        Assert.NotEqual(new Bgra32(0, 0, 255), tile[1, 1]);

        vm.RemoveCommand.Execute(item);
        // Removing the view model's item also removes the stored highlight.
        Assert.Empty(map.Settings.HighlightSettings.Items);
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task SlicerCutsAtTheAltitudeAndTheFilterHidesWater() => Session.Dispatch(async () =>
    {
        var factory = Bootstrapper.CreateFactory();
        using var map = await OpenMapAsync(factory);
        // The view only needs an object with a WorkspaceMap property as its DataContext, so an
        // anonymous object serves.
        var slicer = new SlicerToolbarView { DataContext = new { WorkspaceMap = map } };
        var window = new Window { Content = slicer };
        window.Show();
        // Runs the jobs queued by showing the window, so the view has attached to the map before
        // its properties are set.
        Dispatcher.UIThread.RunJobs();
        using var before = await RenderAsync(map, new BlockRect(0, 0, 16, 16));

        map.Settings!.SlicerSettings.UseTopY = true;
        // The view's TopY writes through to the slicer settings, and with UseTopY on, the map is
        // cut at altitude 20.
        slicer.TopY = 20;
        Assert.Equal(20, map.Settings.SlicerSettings.TopY);
        using var sliced = await RenderAsync(map, new BlockRect(0, 0, 16, 16));
        Assert.NotEqual(before[1, 1], sliced[1, 1]); // stone under the grass

        // The slicer is turned off again so that only the filter differs from the first render.
        map.Settings.SlicerSettings.UseTopY = false;
        map.Settings.BlockFilterSettings.IsEnabled = true;
        slicer.FilterItems.Single(f => f.DisplayName == "Water").IsChecked = true;
        Assert.True(map.Settings.BlockFilterSettings.PredefinedFilters["Water"]);
        // The stylesheets are reloaded before rendering; the filtered render is checked only after
        // this reload.
        await map.ReloadStylesheetsAsync(default);
        using var filtered = await RenderAsync(map, new BlockRect(0, 0, 16, 16));
        // (5,6) is inside the pool (x and z 4-7), so hiding water uncovers what lies beneath it.
        Assert.NotEqual(before[5, 6], filtered[5, 6]); // the pool's floor in place of its water
        // Outside the pool the filter changes nothing.
        Assert.Equal(before[1, 1], filtered[1, 1]);
        window.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ClientJarTypedInTheSettingsReachesTheEngineOfAWorldOpenedAfterwards() => Session.Dispatch(async () =>
    {
        // A unique temporary folder keeps this settings file apart from those of the other tests.
        var path = Path.Combine(Path.GetTempPath(), "peltafen-" + Guid.NewGuid().ToString("N"), "settings.json");
        var guiSettings = GuiSettings.Load(path);
        var vm = new JavaSettingsViewModel(guiSettings);
        await vm.ActivateAsync();
        var window = new Window { Content = new JavaSettingsView { DataContext = vm } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        var jar = Path.Combine(Path.GetTempPath(), "client-1.21.jar");
        // The second TextBox of the Java settings view is the client jar field.
        window.GetVisualDescendants().OfType<TextBox>().ElementAt(1).Text = jar;
        // Loading the file afresh shows that editing the field saves the setting at once.
        Assert.Equal(jar, GuiSettings.Load(path).JavaClientJar);
        window.Close();

        var factory = Bootstrapper.CreateFactory();
        var world = (await World.GetWorldAsync(LevelScreenTests.JavaWorldPath(), Log, default))!;
        var dimension = new WorkspaceDimension(await WorkspaceLevel.CreateAsync(factory, world), await world.GetDimensionAsync("minecraft:overworld", default), Log);
        // The engine files are read from the same settings object, so a world opened after the
        // edit uses the typed jar.
        using var map = await WorkspaceMap.CreateAsync(dimension, null, EngineFiles.JavaClientJar(guiSettings),
            EngineFiles.BedrockVanillaResourcePack(guiSettings), EngineFiles.HytaleAssetsZipFile(guiSettings), Log, default);
        Assert.Equal(jar, map.LevelEngine!.Options.JavaClientJarFileName);
        return true;
    }, CancellationToken.None);
}
