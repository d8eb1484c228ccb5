/*
 * Hashes a sequence of property-value pairs by folding each pair's hash into a running value
 * seeded with the length.
 */
namespace Peltafen.Level.Registry.Blocks
{
    public partial class PropertyValuesComparer
    {
        public int GetHashCode(ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> obj)
        {
            var hash = obj.Length;
            foreach (var pair in obj.Span)
            {
                // Multiplying by 31 before the XOR makes the hash depend on the order of the
                // pairs.
                hash = hash * 31 ^ BlockPropertyValuePairComparer.Default.GetHashCode(pair);
            }

            return hash;
        }
    }
}
