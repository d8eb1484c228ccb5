using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Caliburn.Micro;
using Peltafen.AvaloniaApp;
using Peltafen.AvaloniaApp.Layers;
using Peltafen.AvaloniaApp.Screens.Browser.BrowserItems;
using Peltafen.AvaloniaApp.Screens.Level;
using Peltafen.AvaloniaApp.Screens;
using Peltafen.AvaloniaApp.Screens.Main;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Geometry;
using Peltafen.Level.DataSources;
using Peltafen.Minecraft.Nbt;
using ReactiveUI;
using Serilog;
using Serilog.Events;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Tests.App;

// Drives the level screen as its views do, on the world of make-java-world.py --size 2 (Level/Data/JavaWorld): plains (grass)
// chunks at even x, desert (sand) at odd x, a pool at x 4-7, z 4-7; spawn 8,8; no player.
[Collection("App")]
public class LevelScreenTests
{
    private static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(LevelScreenTests).Assembly);

    // ReactiveUI set up once, as StartTests does
    static LevelScreenTests() => RuntimeHelpers.RunClassConstructor(typeof(StartTests).TypeHandle);

    /// <summary>
    /// CallerFilePath gives this source file's path at compile time, so the world is read from the
    /// source tree, not the build output.
    /// </summary>
    internal static string JavaWorldPath([CallerFilePath] string file = "") => Path.Combine(Path.GetDirectoryName(file)!, "..", "Level", "Data", "JavaWorld");

    /// <summary>
    /// Polls until get yields non-null: 600 tries 50 ms apart, so about 30 s plus the time of the
    /// calls. After that it throws TimeoutException.
    /// </summary>
    internal static async Task<T> WaitFor<T>(Func<Task<T?>> get) where T : class
    {
        for (var i = 0; i < 600; i++)
        {
            if (await get() is { } value)
                return value;
            await Task.Delay(50);
        }

        throw new TimeoutException();
    }

    // the first control of the shell window, laid out anew each try, that matches
    private static Task<T> WaitForShown<T>(Func<T, bool> match) where T : Control => WaitFor(() =>
    {
        // Lays out again so controls added since the last try are in the visual tree.
        ShellWindowView.Instance.UpdateLayout();
        return Task.FromResult(ShellWindowView.Instance.GetVisualDescendants().OfType<T>().FirstOrDefault(match));
    });

    // A copy of the test world for each test that opens it: the map caches its tiles in a folder named by the world's path
    private static string CopyOfJavaWorld()
    {
        // A fresh folder each time, so a world copy never finds tiles cached by another test.
        var path = Path.Combine(Path.GetTempPath(), "peltafen-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.EnumerateFiles(JavaWorldPath(), "*", SearchOption.AllDirectories))
        {
            // Keeps the world's subfolders (region, playerdata) under the copy.
            var copy = Path.Combine(path, Path.GetRelativePath(JavaWorldPath(), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        return path;
    }

    // as a browser item does: the shell hears the message and shows the world's level screen
    internal static async Task<(ShellViewModel, LevelViewModel)> OpenLevelAsync(string? javaClientJar = null, string? path = null)
    {
        // A new settings file for each open, so no test reads settings another wrote.
        Bootstrapper.Start(Path.Combine(Path.GetTempPath(), "peltafen-" + Guid.NewGuid().ToString("N"), "settings.json"));
        IoC.Get<GuiSettings>().JavaClientJar = javaClientJar;
        var shell = IoC.Get<ShellViewModel>();
        new ShellWindowView { DataContext = shell }.Show(); // as App does
        await shell.ActivateAsync();
        IoC.Get<IMessageBus>().SendMessage(new OpenLevelMessage { Path = path ?? CopyOfJavaWorld() });
        // Done only once the shell's active item is a level screen.
        return (shell, await WaitFor(() => Task.FromResult(shell.ActiveItem as LevelViewModel)));
    }

    [Fact]
    public async Task FolderListsItsWorldsAndAWorldItsDimensions()
    {
        // The parent of JavaWorld. Assert.Single needs that folder to hold no other world.
        var folder = new FolderBrowserItem(Path.GetDirectoryName(JavaWorldPath())!, "Data", 0);
        await folder.RefreshItemsAsync();
        var world = Assert.IsType<LevelBrowserItem>(Assert.Single(folder.Items));
        Assert.Equal((WorldType.Java, "JavaWorld"), (world.WorldType, world.DisplayName));

        await world.RefreshItemsAsync();
        var dimension = Assert.IsType<HytaleDimensionBrowserItem>(Assert.Single(world.Items));
        Assert.Equal("minecraft:overworld", dimension.DimensionId);
    }

    [Fact]
    public Task OpenedWorldShowsItsTerrain() => Session.Dispatch(async () =>
    {
        var (shell, level) = await OpenLevelAsync();
        Assert.Equal(["minecraft:overworld"], level.TopBar.AvailableDimensionIds); // no dimension the world lacks is offered
        var map = level.Map!;
        map.Map.SetViewportSize(new Size(256, 256), 1); // as the map control does
        // At zoom 0 and scale 1 a tile is 256 blocks, a pixel a block. Centring on 128,128 puts
        // tile 0,0 over the whole view.
        map.Map.ContentLocation = new MapContentLocation(new Point(128, 128), 0); // tile 0,0 fills the view

        var store = map.TileCache.TileStores[0];
        // The tile is read from the store only after its metadata is there.
        await WaitFor(() => store.GetTileMetadataAsync(new IntPoint(0, 0)));
        using var tile = (await store.GetTileAsync(new IntPoint(0, 0), default))!;
        // Tiles are 256 pixels wide, rows by z.
        Bgra32 Pixel(int x, int z) => tile.Image.Span[z * 256 + x];
        // 1,1 and 9,9 are in chunk x 0, outside the pool. 5,6 is in the pool. 20,3 and 30,28 are
        // in chunk x 1, desert.
        Assert.All([Pixel(1, 1), Pixel(9, 9)], p => Assert.True(p.A == 255 && p.G > p.R && p.G > p.B, $"grass {p}"));
        Assert.All([Pixel(5, 6)], p => Assert.True(p.A == 255 && p.B > p.R + 40 && p.B > p.G, $"water {p}"));
        Assert.All([Pixel(20, 3), Pixel(30, 28)], p => Assert.True(p.A == 255 && p.R > 150 && p.G > 140 && p.B < p.R - 30, $"sand {p}"));
        Assert.All([Pixel(40, 40)], p => Assert.Equal(0, p.A)); // no chunk there

        // The layer's own tile 0,0 must also finish its image, not only the store.
        var shown = map.TerrainLayer.GetVisibleTiles(false).Select(t => t.Item).Single(t => t.TileKey == new TileKey(0, 0, 0));
        await WaitFor(() => Task.FromResult(shown.IsFinished ? shown.Image : null));
        await shell.DeactivateAsync(true);
        ShellWindowView.Instance.Close();
        return true;
    }, CancellationToken.None);

    // quadruple-clicks send opens that overlap: each in turn replaces the level screen, and none logs an error until all have closed
    [Fact]
    public Task OverlappingOpensReplaceTheLevelScreenInTurn() => Session.Dispatch(async () =>
    {
        var (shell, _) = await OpenLevelAsync();
        var errors = new List<LogEvent>();
        // Captures only Error events. The global logger is restored before the assertion, so a
        // failure does not leave it set for later tests.
        Serilog.Log.Logger = new LoggerConfiguration().WriteTo.Observers(e => e.Subscribe(errors.Add), LogEventLevel.Error).CreateLogger();
        var open = new OpenLevelMessage { Path = CopyOfJavaWorld() };
        for (var i = 0; i < 3; i++)
        {
            // Four opens of the same message run at once, three rounds in a row.
            var opens = Task.WhenAll(Enumerable.Range(0, 4).Select(_ => shell.OpenLevelAsync(open)));
            if (i == 2)
                await shell.DeactivateAsync(true); // the window closes while the last opens are under way
            await opens;
        }
        Serilog.Log.Logger = Serilog.Core.Logger.None;
        Assert.Empty(errors);
        ShellWindowView.Instance.Close();
        return true;
    }, CancellationToken.None);

    // the zoom -2 tile 0,0 lies over regions 0,0 and 1,0: its source hash takes both, so it is not the one of the zoom -1 tile over 0,0 alone
    [Fact]
    public Task ZoomedOutTileOverTwoRegionsHashesBoth() => Session.Dispatch(async () =>
    {
        var path = CopyOfJavaWorld();
        // The second region holds the same chunks as the first, so the two hashes can differ only
        // by the set of regions a tile covers.
        File.Copy(Path.Combine(path, "region", "r.0.0.mca"), Path.Combine(path, "region", "r.1.0.mca"));
        var (shell, level) = await OpenLevelAsync(path: path);
        var map = level.Map!;
        map.Map.SetViewportSize(new Size(256, 256), 1);
        async Task<string?> SourceHash(int zoom)
        {
            // 128 << -zoom is the block at the centre of tile 0,0 at that zoom: 256 at -1 and 512
            // at -2, in a 256-pixel view.
            map.Map.ContentLocation = new MapContentLocation(new Point(128 << -zoom, 128 << -zoom), zoom); // the tile 0,0 fills the view
            return (await WaitFor(() => map.TileCache.TileStores[zoom].GetTileMetadataAsync(new IntPoint(0, 0)))).SourceVersionHash;
        }

        Assert.NotEqual(await SourceHash(-1), await SourceHash(-2));
        await shell.DeactivateAsync(true);
        ShellWindowView.Instance.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task TypedLocationsMoveTheMapToTheirBlock() => Session.Dispatch(async () =>
    {
        var (shell, level) = await OpenLevelAsync();
        var map = level.Map!.Map;
        async Task GoTo(string text)
        {
            level.TopBar.GoToLocationText = text;
            ((ICommand)level.TopBar.GoToLocationCommand).Execute(null);
            // A fixed wait, not a condition: after text that does not parse, or "p", the map does
            // not move, so there is no change to wait for.
            await Task.Delay(700);
        }

        // Each entry is the typed text and the expected centre. "c 2,3" is the centre of chunk
        // 2,3: 2*16+8, 3*16+8 = 40,56. "r -1,0" is the centre of region -1,0, spanning x -512..-1
        // and z 0..511. "B-5 7" takes a capital letter and no comma. The last two expect the
        // previous location -5,7.
        foreach (var (text, x, z) in new[] { ("b 40,40", 40, 40), ("c 2,3", 40, 56), ("r -1,0", -256, 256), ("s", 8, 8), ("B-5 7", -5, 7), ("x 1,2", -5, 7), ("p", -5, 7) })
        {
            await GoTo(text); // "x 1,2" does not parse and "p" finds no player: the map stays
            Assert.Equal((x, z), ((int)Math.Round(map.ContentLocation.Location.X), (int)Math.Round(map.ContentLocation.Location.Y)));
        }

        await shell.DeactivateAsync(true);

        ShellWindowView.Instance.Close();
        return true;
    }, CancellationToken.None);

    // the test world with one player in playerdata: {Pos: [x, 64d, z], Dimension: "minecraft:overworld"}, its level screen at the
    // player at zoom 0: checks the player's marker and the control that shows it
    private static Task WithPlayerAsync(double x, double z, Action<IHaveLocation, Control> check) => Session.Dispatch(async () =>
    {
        var path = CopyOfJavaWorld();
        // Root compound named "". "Pos" is a list: element type Double as one byte, then length 3
        // as four bytes, then each double as its eight raw bytes.
        var nbt = new Minecraft.NbtTests.NbtWriter(true).Tag(TagType.Compound, "").Tag(TagType.List, "Pos").Num(1, (int)TagType.Double).Num(4, 3);
        foreach (var v in new[] { x, 64, z })
            nbt.Num(8, BitConverter.DoubleToInt64Bits(v));
        // End closes the root compound after the "Dimension" string.
        nbt.Tag(TagType.String, "Dimension").Str("minecraft:overworld").End();
        Directory.CreateDirectory(Path.Combine(path, "playerdata"));
        using (var gz = new System.IO.Compression.GZipStream(File.Create(Path.Combine(path, "playerdata", Guid.NewGuid() + ".dat")), System.IO.Compression.CompressionLevel.Fastest))
            gz.Write(nbt.ToArray());

        var (shell, level) = await OpenLevelAsync(path: path);
        var map = level.Map!;
        map.Map.SetViewportSize(new Size(256, 256), 1);
        map.Map.ContentLocation = new MapContentLocation(new Point(x, z), 0);
        // The first marker on any visible tile of the players layer.
        var marker = await WaitFor(() => Task.FromResult(map.PlayersLayer.GetVisibleTiles(false).SelectMany(t => ((MarkerTile)t.Item).Markers).FirstOrDefault()));
        check(marker, await WaitForShown<Control>(v => v.DataContext == marker));
        await shell.DeactivateAsync(true);
        ShellWindowView.Instance.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task HytaleWarpsOfTheOpenDimensionAreMarked() => Session.Dispatch(async () =>
    {
        // a Hytale save of one dimension "default" without chunks; warps.json: "home" in it, "arena" in another world
        var path = Path.Combine(Path.GetTempPath(), "peltafen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(path, "universe", "worlds", "default", "chunks"));
        File.WriteAllText(Path.Combine(path, "config.json"), "{}");
        File.WriteAllText(Path.Combine(path, "universe", "warps.json"),
            """{"Warps": [{"Id": "home", "World": "default", "X": 48, "Z": 20}, {"Id": "arena", "World": "arena", "X": 1, "Z": 1}]}""");

        var (shell, level) = await OpenLevelAsync(path: path);
        // Only "home": "arena" names another world.
        var marker = Assert.Single(level.Map!.Map.Layers.OfType<MarkersLayer>().SelectMany(l => l.Markers).OfType<HytalePoiViewModel>());
        Assert.Equal(("home", new Point(48, 20)), (marker.Name, marker.ContentLocation));
        await WaitForShown<HytalePoiView>(_ => true);
        await shell.DeactivateAsync(true);
        ShellWindowView.Instance.Close();
        return true;
    }, CancellationToken.None);

    [Fact]
    public Task ServerPlayerMarkerStandsAtThePlayersBlock() =>
        WithPlayerAsync(40.5, -7.5, (marker, _) => Assert.Equal(new Point(40.5, -7.5), marker.ContentLocation));

    // the marker of a player 1.5 blocks from tile 0's left edge reaches into tile -1: no control below the map clips it
    [Fact]
    public Task PlayerMarkerByATileEdgeShowsWhole() => WithPlayerAsync(1.5, 20.5, (_, control) =>
    {
        // Every clipping ancestor up to the map control must fully contain the marker control's
        // bounds, carried into that ancestor's coordinates.
        foreach (var clip in control.GetVisualAncestors().TakeWhile(v => v is not IMapControl).Where(v => v.ClipToBounds))
            Assert.True(new Rect(clip.Bounds.Size).Contains(new Rect(control.Bounds.Size).TransformToAABB(control.TransformToVisual(clip)!.Value)), clip.GetType().Name);
    });
}
