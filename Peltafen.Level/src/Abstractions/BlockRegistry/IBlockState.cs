using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Level.Abstractions.BlockRegistry;

/// <summary>
/// A specific block state description, like
/// "minecraft:snow_layer[layers=3]"
/// </summary>
public interface IBlockState
{
    IBlock Block { get; }

    IReadOnlyDictionary<BlockProperty, BlockPropertyValue> Properties { get; }

    /// <summary>
    /// The same property pairs as Properties, as an indexable list.
    /// </summary>
    IReadOnlyList<KeyValuePair<BlockProperty, BlockPropertyValue>> PropertiesList { get; }

    int Index { get; }
}
