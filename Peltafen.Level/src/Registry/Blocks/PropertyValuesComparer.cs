/*
 * Treats two property lists as equal only when they have the same length and pairwise equal
 * entries in the same order. Identical pairs listed in a different order therefore count as
 * different.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Registry.Blocks
{
    // ReSharper disable once InconsistentNaming
    public partial class PropertyValuesComparer : IEqualityComparer<ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>>>
    {
        public static PropertyValuesComparer Default = new PropertyValuesComparer();

        public bool Equals(ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> x, ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> y)
        {
            return x.IsEmpty == y.IsEmpty 
                   && x.Length == y.Length && x.Span.SequenceEqual(y.Span, BlockPropertyValuePairComparer.Default);
        }
    }
}
