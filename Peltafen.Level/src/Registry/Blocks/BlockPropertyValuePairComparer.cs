/*
 * Treats two property/value pairs as equal only when they hold the very same property and value
 * instances.
 */
using System.Collections.Generic;

namespace Peltafen.Level.Registry.Blocks;

public class BlockPropertyValuePairComparer : IEqualityComparer<KeyValuePair<BlockProperty,BlockPropertyValue>>
{
    public static BlockPropertyValuePairComparer Default = new();
    public bool Equals(KeyValuePair<BlockProperty, BlockPropertyValue> x, KeyValuePair<BlockProperty, BlockPropertyValue> y)
    {
        return ReferenceEquals(x.Key, y.Key) && ReferenceEquals(x.Value, y.Value);
    }

    public int GetHashCode(KeyValuePair<BlockProperty, BlockPropertyValue> obj)
    {
        // Multiplication binds before XOR, so this is (key hash * 31) ^ value hash.
        return obj.Key.GetHashCode() * 31 ^ obj.Value.GetHashCode();
    }
}
