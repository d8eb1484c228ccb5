/*
 * Serves terrain styles that may differ by biome, backed by one biome-independent provider. Both
 * the independent provider and each per-biome provider read the same CompiledStyleProvider through
 * a BiomeFilteringCompiledStyleProvider, given null for the independent one and a biome index for
 * each biome. Per-biome providers are created lazily by GetBiomeStyleProvider and skip
 * biome-independent blocks. GetStyle therefore asks the biome's provider first and falls back to
 * the independent one when that returns null. GetStyle with a biome indexes the provider directly,
 * so EnsureAccessible must first have created that biome's provider.
 */
using System.Runtime.CompilerServices;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Core.Expressions;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Common;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class TerrainRendererMultiBiomeStyleProvider
{
    private readonly TerrainRendererSingleBiomeStyleProvider _biomeIndependentStyleProvider;
    private readonly TerrainRendererBlockStylesGenerator _generator;
    private readonly IBiomeExpressionEvaluator _biomeExpressionEvaluator;
    private readonly IBiomeRegistry _biomeRegistry;
    private readonly List<CompiledStyle> _styles;
    private readonly ICompiledStyleProvider _commonCompiledStyleProvider;
    private readonly ICompiledStyleProvider _biomeIndependentCompiledStyleProvider;

    private readonly BucketArray<TerrainRendererSingleBiomeStyleProvider> _biomeStyleProviders = new(256);
    
    public TerrainRendererMultiBiomeStyleProvider(
        TerrainRendererBlockStylesGenerator generator, 
        List<CompiledStyle> styles, 
        IBiomeExpressionEvaluator biomeExpressionEvaluator, 
        IBiomeRegistry biomeRegistry)
    {
        _generator = generator;
        _styles = styles;
        _biomeExpressionEvaluator = biomeExpressionEvaluator;
        _biomeRegistry = biomeRegistry;
        // One shared provider means each block's selectors are solved once and the result is
        // reused by every biome filter.
        _commonCompiledStyleProvider =
            new CompiledStyleProvider(_generator.BlockExpressionSolver, _styles, _generator.BlockRegistry);
        _biomeIndependentCompiledStyleProvider = new BiomeFilteringCompiledStyleProvider(
            _commonCompiledStyleProvider, 
            null, 
            _biomeExpressionEvaluator, 
            _biomeRegistry,
            _generator.BlockRegistry);
        // Passing false makes the independent provider keep every matching style, so it can serve
        // as the fallback for all blocks.
        _biomeIndependentStyleProvider = new TerrainRendererSingleBiomeStyleProvider(generator, _biomeIndependentCompiledStyleProvider, false);
    }

    public async Task EnsureAccessible(int blockState, int? biome)
    {
        // The fallback provider is always prepared first; the biome's provider is prepared only
        // when a biome is given.
        await _biomeIndependentStyleProvider.EnsureAccessible(blockState).ConfigureAwait(false);
        
        if (biome is null)
        {
            return;
        }

        await GetBiomeStyleProvider(biome.Value).EnsureAccessible(blockState).ConfigureAwait(false);
    }
    
    public async Task EnsureAccessible(ReadOnlyMemory<int> blocks, ReadOnlyMemory<int> blockStates, ReadOnlyMemory<int>? biomes)
    {
        await _biomeIndependentStyleProvider.EnsureAccessible(blocks, blockStates).ConfigureAwait(false);
        if (biomes is null)
        {
            return;
        }

        await EnsureAccessibleBiomes(blocks, blockStates, biomes.Value).ConfigureAwait(false);
    }

    public TerrainRendererBlockStyle? GetStyle(int blockState, int? biome)
    {
        if (biome is not null)
        {
            // This reads the slot without creating it, so the biome's provider has to exist
            // already.
            var terrainRendererBlockStyle = _biomeStyleProviders[biome.Value].GetStyle(blockState);
            if (terrainRendererBlockStyle is not null)
            {
                return terrainRendererBlockStyle;
            }
        }

        return _biomeIndependentStyleProvider.GetStyle(blockState);
    }

    /// <summary>
    /// Resumes after the first unfinished biome task, then prepares each remaining biome one at a
    /// time.
    /// </summary>
    private async Task EnsureAccessibleBiomesAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> blocks, ReadOnlyMemory<int> blockStates, ReadOnlyMemory<int> biomes)
    {
        await uncompletedTask.ConfigureAwait(false);
        for (var i = 0; i < biomes.Length; i++)
        {
            await GetBiomeStyleProvider(biomes.Span[i]).EnsureAccessible(blocks, blockStates).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs synchronously while every biome task finishes at once. On the first task that is not
    /// completed successfully, including a faulted one, it returns that task when it is the last
    /// biome; otherwise it hands off to the async fallback. For example, with biomes [3, 7, 9] and
    /// biome 7 still pending, the fallback awaits 7 and then handles [9].
    /// </summary>
    private Task EnsureAccessibleBiomes(ReadOnlyMemory<int> blocks, ReadOnlyMemory<int> blockStates, ReadOnlyMemory<int> biomes)
    {
        for (var i = 0; i < biomes.Length; i++)
        {
            var task = GetBiomeStyleProvider(biomes.Span[i]).EnsureAccessible(blocks, blockStates);
            if (!task.IsCompletedSuccessfully)
            {
                if (i == biomes.Length - 1)
                {
                    return task;
                }
                return EnsureAccessibleBiomesAsyncFallback(task, blocks, blockStates, biomes.Slice(i + 1));
            }
        }

        return Task.CompletedTask;
    }

    private TerrainRendererSingleBiomeStyleProvider GetBiomeStyleProvider(int biome)
    {
        _biomeStyleProviders.EnsureBucketCreatedForIndex(biome);
        var styleProvider = _biomeStyleProviders[biome];

        if (styleProvider is null)
        {
            styleProvider = new TerrainRendererSingleBiomeStyleProvider(_generator, CreateCompiledStyleProviderForBiome(biome), true);
            // If concurrent callers race, only the first provider stored is kept; the others adopt
            // it, and their own instances are discarded.
            var existingStyleProvider = Interlocked.CompareExchange(ref _biomeStyleProviders[biome], styleProvider, null);
            if (existingStyleProvider is not null)
            {
                styleProvider = existingStyleProvider;
            }
        }
        
        return styleProvider;
    }

    private BiomeFilteringCompiledStyleProvider CreateCompiledStyleProviderForBiome(int biome)
    {
        return new BiomeFilteringCompiledStyleProvider(
            _commonCompiledStyleProvider, 
            biome, 
            _biomeExpressionEvaluator, 
            _biomeRegistry,
            _generator.BlockRegistry);
    }
}
