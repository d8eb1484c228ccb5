using ReactiveUI.SourceGenerators;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.Model;

public partial class GridLayer : Layer
{
    public GridLayer(string id, WorldMetrics worldMetrics) : base(id)
    {
        WorldMetrics = worldMetrics;
    }

    public WorldMetrics WorldMetrics { get; }

    [Reactive] public partial LightDarkStyle Style { get; set; }

    [Reactive] public partial bool ShowRegionCoordinates { get; set; }
}
