/*
 * Pairs a block property with its value; both must be set at initialization.
 */
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.AvaloniaApp.Screens.Map;

public class BlockPropertyAndValue
{
    public required BlockProperty Key { get; set; }
    public required BlockPropertyValue Value { get; set; }
}
