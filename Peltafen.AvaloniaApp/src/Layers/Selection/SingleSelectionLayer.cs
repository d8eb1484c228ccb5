/*
 * Map layer that exposes world metrics together with a nullable selected chunk and a nullable
 * selected region, both reactive properties generated from the [Reactive] attribute.
 */
using ReactiveUI.SourceGenerators;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Selection;

public partial class SingleSelectionLayer : Layer
{
    public WorldMetrics WorldMetrics { get; }

    public SingleSelectionLayer(string id, WorldMetrics worldMetrics) : base(id)
    {
        WorldMetrics = worldMetrics;
    }

    [Reactive] public partial ChunkPoint? SelectedChunk { get; set; }

    [Reactive] public partial RegionPoint? SelectedRegion { get; set; }
}
