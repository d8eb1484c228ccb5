/*
 * Combines a block-state-level and a block-level style provider built over the same compiled style
 * sources and the same skip setting. GetStyle prefers a block-state style and falls back to the
 * style of the state's block. The batch EnsureAccessible methods prepare all blocks before any
 * state. They stay synchronous while each task finishes immediately and switch to an awaited loop
 * at the first task that is still pending or has failed.
 */
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Core.Render.Terrain.StyleGenerator;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class TerrainRendererSingleBiomeStyleProvider
{
    private readonly BlockStateStyleProvider _blockStateStyleProvider;
    private readonly BlockStyleProvider _blockStyleProvider;
    private readonly IBlockRegistry _blockRegistry;

    public ICompiledStyleProvider StyleSourceProvider { get; }

    public TerrainRendererSingleBiomeStyleProvider(
        TerrainRendererBlockStylesGenerator generator, 
        ICompiledStyleProvider styleSourceProvider,
        bool skipBiomeIndependent)
    {
        StyleSourceProvider = styleSourceProvider;
        _blockRegistry = generator.BlockRegistry;
        // Both providers receive the same skipBiomeIndependent flag, so in a biome-specific
        // instance either of them may return null and defer to the biome-independent provider.
        _blockStyleProvider = new BlockStyleProvider(styleSourceProvider, generator.BlockRegistry, generator, skipBiomeIndependent);
        _blockStateStyleProvider = new BlockStateStyleProvider(
            styleSourceProvider, 
            generator.BlockStateExpressionEvaluator, 
            generator.BlockRegistry,
            generator, skipBiomeIndependent);
    }
    
    public async Task EnsureAccessible(ReadOnlyMemory<int> blocks, ReadOnlyMemory<int> blockStates)
    {
        // The whole block batch completes before state preparation starts.
        await EnsureAccessibleBlocks(blocks).ConfigureAwait(false);
        await EnsureAccessibleBlockStates(blockStates).ConfigureAwait(false);
    }
    
    public async Task EnsureAccessible(int blockState)
    {
        // The block is prepared before the state, using the block index derived from the state.
        await _blockStyleProvider.EnsureAccessible(_blockRegistry.GetBlockIndexFromState(blockState)).ConfigureAwait(false);
        await _blockStateStyleProvider.EnsureAccessible(blockState).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the pending state task, then prepares each remaining state one at a time.
    /// </summary>
    private async Task EnsureAccessibleBlockStatesAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> blockStates)
    {
        await uncompletedTask.ConfigureAwait(false);
        for (var i = 0; i < blockStates.Length; i++)
        {
            await _blockStateStyleProvider.EnsureAccessible(blockStates.Span[i]).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For example, with states [5, 6, 8] where 6 is still pending, the fallback awaits 6 and then
    /// handles [8]; if 8 is the pending one, its own task is returned.
    /// </summary>
    private Task EnsureAccessibleBlockStates(ReadOnlyMemory<int> blockStates)
    {
        for (var i = 0; i < blockStates.Length; i++)
        {
            var task = _blockStateStyleProvider.EnsureAccessible(blockStates.Span[i]);
            if (!task.IsCompletedSuccessfully)
            {
                if (i == blockStates.Length - 1)
                {
                    return task;
                }
                return EnsureAccessibleBlockStatesAsyncFallback(task, blockStates.Slice(i + 1));
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Same pattern as the block-state fallback: await the pending task, then prepare each
    /// remaining block in order.
    /// </summary>
    private async Task EnsureAccessibleBlocksAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> blocks)
    {
        await uncompletedTask.ConfigureAwait(false);
        for (var i = 0; i < blocks.Length; i++)
        {
            await _blockStyleProvider.EnsureAccessible(blocks.Span[i]).ConfigureAwait(false);
        }
    }

    private Task EnsureAccessibleBlocks(ReadOnlyMemory<int> blocks)
    {
        for (var i = 0; i < blocks.Length; i++)
        {
            var task = _blockStyleProvider.EnsureAccessible(blocks.Span[i]);
            if (!task.IsCompletedSuccessfully)
            {
                if (i == blocks.Length - 1)
                {
                    return task;
                }
                return EnsureAccessibleBlocksAsyncFallback(task, blocks.Slice(i + 1));
            }
        }

        return Task.CompletedTask;
    }

    public TerrainRendererBlockStyle? GetStyle(int blockState)
    {
        // A block-state style overrides the block's style whenever it is non-null.
        return _blockStateStyleProvider.GetStyle(blockState) ?? 
               _blockStyleProvider.GetStyle(_blockRegistry.GetBlockIndexFromState(blockState));
    }
}
