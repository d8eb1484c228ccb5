/*
 * Formats a block state's properties as name/value text, returning null rather than an empty
 * string when the state has no properties.
 */
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Level.Abstractions.BlockRegistry;

public static class BlockStateHelper
{
    public static string? GetPropertiesAsString(this IBlockState blockState, bool humanFriendly = false)
    {
        if (blockState.Properties.Count == 0) return null;

        // The compact form gives "layers:3,snowy:true" and the human-friendly form gives "layers:
        // 3, snowy: true", in the order the Properties dictionary enumerates.
        return !humanFriendly
            ? string.Join(',', blockState.Properties.Select(p => p.Key.Name + ":" + p.Value.Name))
            : string.Join(", ", blockState.Properties.Select(p => p.Key.Name + ": " + p.Value.Name));
    }
}
