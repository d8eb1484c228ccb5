using Avalonia;
using Avalonia.Media;
using Caliburn.Micro;
using ReactiveUI.SourceGenerators;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaApp.Layers;

/// <summary>A marker at a point of the map: an image and a name (the spawn; base of the player and many-markers markers).</summary>
public partial class LocationMarkerViewModel : ViewAware, IHaveLocation
{
    [Reactive] public partial IImage? Image { get; set; }

    [Reactive] public partial string? Name { get; set; }

    [Reactive] public partial Point ContentLocation { get; set; }
}

/// <summary>A player: the local player of the world's properties or one of the player registry.</summary>
public partial class PlayerLocationViewModel : LocationMarkerViewModel
{
    private readonly Services.MarkerImageProvider _markerImageProvider;

    public PlayerLocationViewModel(Services.MarkerImageProvider markerImageProvider)
    {
        _markerImageProvider = markerImageProvider;
    }

    public Peltafen.Level.Abstractions.DataSources.IWorld World { get; set; } = null!;

    public Peltafen.Level.Abstractions.IPlayer? Player
    {
        get => field;
        set
        {
            field = value;
            // Name falls back to the id. A player without a location is placed at the default
            // point (0, 0).
            Name = value?.Name ?? value?.Id;
            ContentLocation = value?.Location is { } l ? new Point(l.X, l.Z) : default;
            _ = LoadImageAsync(value);
        }
    }

    private async Task LoadImageAsync(Peltafen.Level.Abstractions.IPlayer? player)
    {
        Image = player is null ? null
            : await _markerImageProvider.GetImageAsync(player.IsLocal ? "player.local.png" : "player.png").ConfigureAwait(true);
    }
}

/// <summary>Stands for more markers than a tile shows one by one: their count at their mean location.</summary>
public partial class ManyMarkersViewModel : LocationMarkerViewModel
{
    public int MarkerCount
    {
        get => field;
        set
        {
            field = value;
            // The shown name is the count.
            Name = value.ToString();
        }
    }

    public IImage? MarkerImage
    {
        // MarkerImage is Image under another name.
        get => Image;
        set => Image = value;
    }
}
