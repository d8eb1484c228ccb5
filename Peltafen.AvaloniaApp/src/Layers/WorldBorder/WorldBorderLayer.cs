/*
 * A map layer that only carries the world whose border WorldBorderLayerView draws.
 */
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.AvaloniaApp.Layers.WorldBorder;

public class WorldBorderLayer : Layer
{
    public WorldBorderLayer(string id, IWorld world)
        : base(id)
    {
        World = world;
    }

    public IWorld World { get; }
}
