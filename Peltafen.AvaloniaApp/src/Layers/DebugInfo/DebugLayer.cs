/*
 * Declares an empty map layer, identified by id, that DebugLayerView draws.
 */
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaApp.Layers.DebugInfo;

public class DebugLayer(string id) : Layer(id)
{
}
