/*
 * Defines a layer holding a list of located markers and a view that centres each marker's control
 * on its content point. Three factories fill the list for one dimension: the world spawn, the
 * local player, or Hytale warps. Each factory returns the layer, possibly with no markers.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Registry;

namespace Peltafen.AvaloniaApp.Layers;

/// <summary>Markers at fixed points of a dimension, like the spawn and the local player.</summary>
public class MarkersLayer(string id) : Layer(id)
{
    /// <summary>
    /// Markers of any kind that expose a content location.
    /// </summary>
    public AvaloniaList<IHaveLocation> Markers { get; } = new();

    /// <summary>The world's spawn, when the dimension is the one it is in.</summary>
    public static MarkersLayer CreateSpawn(string id, IWorld world, IWorldDimension dimension, Services.MarkerImageProvider images)
    {
        var layer = new MarkersLayer(id);
        // The spawn shows only in the first dimension the world enumerates.
        if (world.Properties.SpawnPosition is { } spawn && dimension.DimensionId == world.EnumDimensionIds().FirstOrDefault())
        {
            // Adding 0.5 centres the marker on the spawn block.
            var marker = new LocationMarkerViewModel { Name = "Spawn", ContentLocation = new(spawn.X + 0.5, spawn.Z + 0.5) };
            // The image loads without being awaited, so the marker appears first and gets its
            // image when the load completes.
            _ = SetImageAsync(marker, images.GetImageAsync("spawn.png"));
            layer.Markers.Add(marker);
        }

        return layer;
    }

    /// <summary>
    /// The await resumes on the caller's context before setting Image.
    /// </summary>
    private static async Task SetImageAsync(LocationMarkerViewModel marker, Task<Avalonia.Media.IImage?> image) => marker.Image = await image;

    /// <summary>The local player of the world's properties, when in this dimension.</summary>
    public static MarkersLayer CreateLocalPlayer(string id, IWorld world, IWorldDimension dimension, Services.MarkerImageProvider images)
    {
        var layer = new MarkersLayer(id);
        // Requires a player location. A player with no recorded dimension is shown in every
        // dimension.
        if (world.Properties.PlayerProperties is { Location: { } location } properties
            && (properties.Dimension is null || properties.Dimension == dimension.DimensionId))
            layer.Markers.Add(new PlayerLocationViewModel(images)
            {
                World = world,
                Player = new Player("local") { Name = "Local player", IsLocal = true, Location = location, Dimension = dimension.DimensionId }
            });
        return layer;
    }

    /// <summary>The warps of a Hytale world that are in this dimension.</summary>
    public static MarkersLayer CreateWarps(string id, IWorld world, IWorldDimension dimension, Services.MarkerImageProvider images)
    {
        var layer = new MarkersLayer(id);
        // Only Hytale worlds with warps contribute markers. A warp belongs to this dimension when
        // its World equals the dimension id.
        if (world is Level.DataSources.Hytale.HytaleWorld { Warps: { } warps })
            layer.Markers.AddRange(warps.Where(w => w.World == dimension.DimensionId)
                .Select(w => new HytalePoiViewModel(images) { Poi = new HytalePoi { Id = w.Id, X = w.X, Z = w.Z } }));
        return layer;
    }
}

/// <summary>Places the markers of a <see cref="MarkersLayer"/> at their locations.</summary>
public class MarkersLayerView : PanelLayerView
{
    public MarkersLayerView(IMap map, MarkersLayer layer) : base(map, layer)
    {
        // Markers let pointer input through.
        IsHitTestVisible = false;
        // One child per marker present when the view is built.
        foreach (var marker in layer.Markers)
            Children.Add(new ContentControl { Content = marker });
    }

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
    {
        // Each marker is measured at its natural size.
        foreach (var child in Children)
            child.Measure(Avalonia.Size.Infinity);
        // The panel itself claims no size.
        return default;
    }

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        // Without a viewport, nothing is placed.
        if (Layer.MapViewport is { } viewport)
            foreach (var child in Children)
                if (child is ContentControl { Content: IHaveLocation marker })
                {
                    var p = viewport.ContentToView.Transform(marker.ContentLocation);
                    var size = child.DesiredSize;
                    // Centres the control on the point: a 32×32 marker at view point (100, 50) is
                    // arranged at (84, 34).
                    child.Arrange(new Avalonia.Rect(p.X - size.Width / 2, p.Y - size.Height / 2, size.Width, size.Height));
                }

        return finalSize;
    }
}
