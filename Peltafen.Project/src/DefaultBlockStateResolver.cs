using System.Collections.Concurrent;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Project;

/// <summary>
/// Resolves a palette entry that names a block without properties (newer Java chunks leave the defaults out)
/// to the block state the config gives as its default, e.g. "minecraft:oak_log[axis=y]".
/// </summary>
public class DefaultBlockStateResolver : IDefaultBlockStateResolver
{
    private readonly IReadOnlyDictionary<string, string> _defaultBlockStates;
    private readonly IBlockRegistry _blockRegistry;
    private readonly ConcurrentDictionary<BlockKey, int> _resolved = new();

    public DefaultBlockStateResolver(IReadOnlyDictionary<string, string> defaultBlockStates, IBlockRegistry blockRegistry)
    {
        _defaultBlockStates = defaultBlockStates;
        _blockRegistry = blockRegistry;
    }

    /// <summary>
    /// Hits are served without cloning, and only a miss clones. GetOrAdd may call Resolve more than
    /// once when threads race on the same key, but one index is kept for all of them.
    /// </summary>
    public int GetDefaultBlockState(BlockKey blockKey)
    {
        // the key's bytes may live in a reused buffer: store a copy
        return _resolved.TryGetValue(blockKey, out var index) ? index : _resolved.GetOrAdd(blockKey.Clone(), Resolve);
    }

    /// <summary>
    /// A name listed in the config, e.g. "minecraft:oak_log", maps to its configured state text.
    /// Any other name is registered as a state with no properties.
    /// </summary>
    private int Resolve(BlockKey blockKey)
    {
        return _defaultBlockStates.TryGetValue(blockKey.ToString(), out var state)
            ? BlockStateText.GetOrAddBlockState(_blockRegistry, state).Index
            : _blockRegistry.GetOrAddBlockState(blockKey, Array.Empty<KeyValuePair<BlockProperty, BlockPropertyValue>>()).Index;
    }
}
