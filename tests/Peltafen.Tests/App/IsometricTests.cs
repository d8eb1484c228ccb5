using System.IO.Compression;
using Avalonia;
using Avalonia.Headless;
using Peltafen.AvaloniaApp.Layers.Isometric;
using Peltafen.AvaloniaApp.Screens;
using Peltafen.AvaloniaControls.Map.Model;
using Image = SixLabors.ImageSharp.Image;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Tests.App;

[Collection("App")]
public class IsometricTests
{
    private static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(IsometricTests).Assembly);

    static IsometricTests() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(LevelScreenTests).TypeHandle);

    // A client jar holding full-cube models with one-colour textures for the test world's blocks
    private static string MakeClientJar()
    {
        var path = Path.Combine(Path.GetTempPath(), "peltafen-" + Guid.NewGuid().ToString("N") + ".jar");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Write(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
        var faces = string.Join(",", new[] { "down", "up", "north", "south", "west", "east" }.Select(f => $"\"{f}\":{{\"texture\":\"#all\",\"cullface\":\"{f}\"}}"));
        Write("pack.mcmeta", """{"pack":{"pack_format":15,"description":"test"}}""");
        Write("assets/minecraft/models/block/cube_all.json", $$$"""{"textures":{"particle":"#all"},"elements":[{"from":[0,0,0],"to":[16,16,16],"faces":{{{{faces}}}}}]}""");
        foreach (var (block, colour) in new[] { ("stone", "#7d7d7d"), ("dirt", "#866043"), ("grass_block", "#5f9f35"), ("sand", "#dbcfa3"), ("bedrock", "#3c3c3c"), ("water", "#325adc") })
        {
            Write($"assets/minecraft/blockstates/{block}.json", "{\"variants\":{\"\":{\"model\":\"minecraft:block/" + block + "\"}}}");
            Write($"assets/minecraft/models/block/{block}.json", $$$"""{"parent":"minecraft:block/cube_all","textures":{"all":"minecraft:block/{{{block}}}"}}""");
            using var image = new Image<Rgba32>(16, 16, Rgba32.ParseHex(colour));
            using var png = zip.CreateEntry($"assets/minecraft/textures/block/{block}.png").Open();
            image.SaveAsPng(png);
        }

        return path;
    }

    [Fact]
    public Task IsometricLayerDrawsTheTopFacesOfTheWorld() => Session.Dispatch(async () =>
    {
        var (shell, level) = await LevelScreenTests.OpenLevelAsync(MakeClientJar());
        var map = level.Map!;
        map.UseIsometric = true;
        var iso = await LevelScreenTests.WaitFor(() => Task.FromResult(map.IsoLayer));
        map.Map.ContentLocation = new MapContentLocation(new Avalonia.Point(16, 16), IsoImageTileLayer.IsoBaseZoom);
        Assert.True(map.IsIsometric);
        await LevelScreenTests.WaitFor(() => Task.FromResult(iso.GetVisibleTiles(false).All(t => t.Item.IsFinished) ? iso : null));

        // the view's centre shows the top face of the grass block at the map's location, at the flat world's height
        var centre = new Avalonia.Point(256, 256).Transform(map.Map.ContentViewport.ViewToContent);
        Assert.Equal((new Avalonia.Point(16.5, 16.5), 63), iso.HitTest(centre));
        await shell.DeactivateAsync(true);
        ShellWindowView.Instance.Close();
        return true;
    }, CancellationToken.None);
}
