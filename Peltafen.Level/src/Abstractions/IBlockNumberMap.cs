using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Abstractions;

/// <summary>
/// Maps block numbers of a specific version to a specific block state.
/// </summary>
public interface IBlockNumberMap
{
    /// <summary>
    /// The single argument carries both the block number and its data value, which the two pre 1.13
    /// tables below resolve to a block state.
    /// </summary>
    IBlockState GetBlockState(ushort blockNumberAndData);

    /// <summary>
    /// Pre 1.13 world support:
    /// Maps minecraft block numbers to the blocks in this version.
    /// e.g. 3 to "minecraft:dirt"
    /// </summary>
    void AddBlockNumberMapping(IReadOnlyDictionary<int, string> mapping);

    /// <summary>
    /// Pre 1.13 world support:
    /// Maps block numbers and data to specific block state.
    /// e.g. ("minecraft:log", 3) to "minecraft:log[variant=jungle]"
    /// </summary>
    void AddBlockDataMapping(IReadOnlyDictionary<(string BlockStateId, int Data), string> mapping);
}
