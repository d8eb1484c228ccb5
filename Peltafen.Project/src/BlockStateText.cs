/*
 * Parses block state text and returns the matching state from a block registry, adding any block,
 * properties and values the registry does not yet hold.
 */
using System.Text;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Project;

/// <summary>Block states written as text in the config: "minecraft:oak_log[axis=y]" ("axis:y" also reads).</summary>
public static class BlockStateText
{
    public static IBlockState GetOrAddBlockState(IBlockRegistry blockRegistry, string blockState)
    {
        var start = blockState.IndexOf('[');
        var name = (start < 0 ? blockState : blockState[..start]).Trim();
        var properties = new List<KeyValuePair<BlockProperty, BlockPropertyValue>>();
        if (start >= 0)
        {
            // If ']' is missing, the rest of the text is taken as the property list.
            var end = blockState.IndexOf(']', start);
            foreach (var pair in blockState[(start + 1)..(end < 0 ? blockState.Length : end)].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var i = pair.IndexOfAny(['=', ':']);
                // Pairs with no separator or an empty property name are skipped. The first '=' or
                // ':' splits the pair, so "a:b=c" gives property a and value "b=c".
                if (i <= 0)
                    continue;
                var property = blockRegistry.GetOrAddBlockProperty(pair[..i].Trim());
                var value = property.GetOrAddValue(Encoding.UTF8.GetBytes(pair[(i + 1)..].Trim()), TagType.String, BinaryNbtFormat.Big);
                properties.Add(new(property, value));
            }
        }

        return blockRegistry.GetOrAddBlockState(new BlockKey(Encoding.UTF8.GetBytes(name)), properties.ToArray());
    }
}
