/*
 * Pairs a block with one ordered list of property values, copied out of the caller's memory. A
 * frozen dictionary of the same pairs provides lookup by property.
 */
using System.Collections.Frozen;

using ReactiveUI.Primitives.Disposables;

using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Registry.Blocks
{
    /// <summary>
    /// A BlockState represents a state with grouped properties, e.g. minecraft:oak_log[axis=x]
    /// </summary>
    public class BlockState : IBlockState
    {
        public BlockState(IBlock block, ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> properties)
        {
            Block = block;
            PropertiesList = properties.ToArray();
            Properties = PropertiesList.ToFrozenDictionary();
        }

        public IReadOnlyDictionary<BlockProperty, BlockPropertyValue> Properties { get; }

        public IReadOnlyList<KeyValuePair<BlockProperty, BlockPropertyValue>> PropertiesList { get; }

        /// <summary>
        /// Stays -1 until BlockRegistry assigns the state its slot in the index array.
        /// </summary>
        public int Index { get; set; } = -1;
        public IBlock Block { get; }
    }
}
