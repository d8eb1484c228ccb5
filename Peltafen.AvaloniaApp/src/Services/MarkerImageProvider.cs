using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;

namespace Peltafen.AvaloniaApp.Services;

/// <summary>The images of the map's markers, by name ("player.png", "Entity:minecraft:cow.png", ...): drawn from Material icons.</summary>
public class MarkerImageProvider
{
    private readonly ConcurrentDictionary<string, Task<IImage?>> _images = new();

    public Task<IImage?> GetImageAsync(string name) =>
        _images.GetOrAdd(name, n => Dispatcher.UIThread.InvokeAsync(() => Create(n)).GetTask());

    private static IImage? Create(string name)
    {
        var (kind, color) = name switch
        {
            "player.png" => (MaterialIconKind.AccountGroup, Colors.SteelBlue),
            "player.local.png" => (MaterialIconKind.AccountCircle, Colors.DodgerBlue),
            "spawn.png" => (MaterialIconKind.Bullseye, Colors.OrangeRed),
            "hytale.teleport.png" => (MaterialIconKind.FlagTriangle, Colors.MediumPurple),
            _ when name.StartsWith("Entity:", StringComparison.Ordinal) => (MaterialIconKind.Paw, Colors.SaddleBrown),
            _ => (MaterialIconKind.MapMarkerCircle, Colors.Gray)
        };
        var geometry = StreamGeometry.Parse(MaterialIconDataProvider.GetData(kind));
        return new DrawingImage(new GeometryDrawing { Geometry = geometry, Brush = new SolidColorBrush(color) });
    }
}
