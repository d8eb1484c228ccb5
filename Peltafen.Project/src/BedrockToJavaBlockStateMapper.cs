/*
 * Parses each configured Bedrock pattern once into a block name and its required properties,
 * grouped by name in config order. A lookup takes the Bedrock state from its registry and picks
 * the first pattern for that name whose properties all appear on the state. It then turns the
 * chosen Java text into a state index in the Java registry, adding the state if needed. Results
 * are cached per Bedrock index.
 */
using System.Collections.Concurrent;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Project;

/// <summary>Maps Bedrock block states to Java ones: the first mapping whose name and listed properties match, else the same name.</summary>
public class BedrockToJavaBlockStateMapper : IBedrockToJavaBlockStateMapper
{
    private readonly IBlockRegistry _bedrockBlockRegistry;
    private readonly IBlockRegistry _javaBlockRegistry;
    private readonly Dictionary<string, List<(KeyValuePair<string, string>[] Properties, string Java)>> _mappings = new();
    private readonly ConcurrentDictionary<int, int> _resolved = new();

    public BedrockToJavaBlockStateMapper(IBlockRegistry bedrockBlockRegistry, IBlockRegistry javaBlockRegistry, IReadOnlyList<BedrockToJavaMapping> mappings)
    {
        _bedrockBlockRegistry = bedrockBlockRegistry;
        _javaBlockRegistry = javaBlockRegistry;
        foreach (var mapping in mappings)
        {
            var start = mapping.Bedrock.IndexOf('[');
            var name = start < 0 ? mapping.Bedrock : mapping.Bedrock[..start];
            // Example: "minecraft:stone[stone_type=granite]" gives the name "minecraft:stone" and
            // one pair, stone_type=granite; items with neither '=' nor ':' are dropped.
            var properties = start < 0
                ? []
                : mapping.Bedrock[(start + 1)..].TrimEnd(']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(p => p.Split(['=', ':'], 2))
                    .Where(p => p.Length == 2)
                    .Select(p => new KeyValuePair<string, string>(p[0].Trim(), p[1].Trim()))
                    .ToArray();
            if (!_mappings.TryGetValue(name, out var list))
                _mappings[name] = list = [];
            list.Add((properties, mapping.Java));
        }
    }

    public int GetJavaBlockState(int bedrockBlockStateIndex) => _resolved.GetOrAdd(bedrockBlockStateIndex, Map);

    private int Map(int bedrockBlockStateIndex)
    {
        var state = _bedrockBlockRegistry.GetBlockState(bedrockBlockStateIndex);
        var java = state.Block.Name;
        if (_mappings.TryGetValue(state.Block.Name, out var list))
        {
            foreach (var (properties, target) in list)
            {
                // A pattern without properties matches every state of its block, so it must come
                // after the more specific ones.
                if (properties.All(p => state.Properties.Any(s => s.Key.Name == p.Key && s.Value.Name == p.Value)))
                {
                    java = target;
                    break;
                }
            }
        }

        // When no pattern matches, the Bedrock block name is used as a Java state without
        // properties.
        return BlockStateText.GetOrAddBlockState(_javaBlockRegistry, java).Index;
    }
}
