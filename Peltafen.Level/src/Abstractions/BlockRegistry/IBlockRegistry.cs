/*
 * Block registry contract: fixed well-known states, observable streams of added blocks and states,
 * lookup by index, by text name or by BlockKey bytes, and conversion from a block-state index to
 * its block index.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Level.Abstractions.BlockRegistry;

public interface IBlockRegistry
{
    IBlockState Air { get; }

    IBlockState CaveAir { get; }

    IBlockState Water { get; }

    IBlockState Lava { get; }

    IBlockState WaterTopmost { get; }

    IBlockState LavaTopmost { get; }
    IObservable<IBlock> BlockAdded { get; }
    IObservable<IBlockState> BlockStateAdded { get; }
    /// <summary>
    /// The Find methods have nullable returns, so callers must handle an absent block or property,
    /// while the GetOrAdd methods declare non-null results.
    /// </summary>
    IBlock? FindBlock(string blockName);
    IBlock? FindBlock(BlockKey blockKey);
    ICollection<BlockProperty> GetBlockProperties();
    ICollection<IBlock> GetBlocks();
    int GetMaxBlockIndex();
    int GetMaxBlockStateIndex();
    IBlock GetBlock(int blockIndex);
    IBlockState GetBlockState(int blockStateIndex);
    IBlock GetOrAddBlock(StringSegment blockName);
    IBlock GetOrAddBlock(BlockKey blockKey);
    BlockProperty GetOrAddBlockProperty(StringSegment blockPropertyName);
    BlockProperty GetOrAddBlockProperty(ReadOnlyMemory<byte> blockPropertyKey);
    /// <summary>
    /// A block state is identified by its block key plus an ordered run of property/value pairs.
    /// </summary>
    IBlockState GetOrAddBlockState(BlockKey blockKey, ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> properties);
    IBlockState GetOrAddEmptyBlockState(StringSegment blockName);
    BlockProperty? FindBlockProperty(StringSegment blockPropertyName);
    BlockProperty? FindBlockProperty(ReadOnlyMemory<byte> blockPropertyKey);

    int GetBlockIndexFromState(int blockStateIndex);

}
