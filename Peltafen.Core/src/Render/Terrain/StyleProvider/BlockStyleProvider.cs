/*
 * Lazily builds one merged terrain style per block index from every compiled style whose selector
 * solved to True for that block. EnsureAccessible starts the block's generator entry through this
 * factory; the task it creates first waits for the compiled-style sources of the block, then
 * builds the style, publishes it with a volatile write and marks the entry finished. GetStyle only
 * reads the published slot and never starts generation, and a null result means no style matched
 * or the block was skipped as biome-independent.
 */
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Expressions;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Common;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class BlockStyleProvider(
    ICompiledStyleProvider compiledStyleProvider, 
    IBlockRegistry blockRegistry,
    TerrainRendererBlockStylesGenerator generator,
    bool skipBiomeIndependent) : IGeneratorFactory
{
    /// <summary>
    /// Static and incremented atomically, so it counts styles built by every instance on every
    /// thread.
    /// </summary>
    public static int GeneratedStyleCount;

    private readonly BucketArray<TerrainRendererBlockStyle> _blockStyles = new(256);
    private readonly BucketArray<GeneratorEntry> _generators = new(256);
    
    private void GenerateBlockStyle(int block)
    {
        var styleSources = compiledStyleProvider.GetStyleSources(block);
        var style = GenerateBlockStyle(block, styleSources);
        // The bucket holding this index must exist before its slot can be written by reference.
        _blockStyles.EnsureBucketCreatedForIndex(block);
        // The style is written before Finished is called, so a caller woken by the entry's
        // completion reads a fully built style.
        Volatile.Write(ref _blockStyles[block]!, style);
        _generators[block].Finished();
    }

    private TerrainRendererBlockStyle? GenerateBlockStyle(int block, IReadOnlyList<CompiledStyleRef> styleSources)
    {
        // One flag per source, filled by IsMatch and then read by ApplyStyles to skip sources that
        // did not match.
        Span<bool> matches = stackalloc bool[styleSources.Count];
        if (!IsMatch(styleSources, matches, out var isBiomeDependent))
        {
            return null; // This block does not match any of the styles
        }

        // A biome-specific provider leaves blocks with no matching biome-conditioned style as
        // null, so lookups fall through to the biome-independent provider.
        if (skipBiomeIndependent && !isBiomeDependent)
        {
            return null; // Only care about biome-specific styles
        }

        Interlocked.Increment(ref GeneratedStyleCount);

        var terrainStyle = new TerrainRendererBlockStyle();

        ApplyStyles(styleSources, matches, terrainStyle, blockRegistry.GetBlock(block));
        return terrainStyle;
    }

    private void ApplyStyles(
        IReadOnlyList<CompiledStyleRef> styleSources, 
        Span<bool> matches, 
        TerrainRendererBlockStyle terrainStyle, 
        IBlock block)
    {
        // Matching styles are applied in source-list order onto the same style object.
        for (var i = 0; i < styleSources.Count; i++)
        {
            if (!matches[i])
            {
                continue;
            }
            generator.Apply(styleSources[i].Style, block, terrainStyle);
        }
    }

    private bool IsMatch(IReadOnlyList<CompiledStyleRef> styleSources, Span<bool> matches, out bool isBiomeDependent)
    {
        isBiomeDependent = false;
        var anyMatches = false;
        for (var i = 0; i < styleSources.Count; i++)
        {
            var sourceSet = styleSources[i];
            // Only a selector that solved fully to True matches at block level; any other solved
            // expression counts as no match here.
            var isMatch = sourceSet.SolvedExpression == ParsedExpression.True;
            if (isMatch)
            {
                anyMatches = true;
                // A single matching style that has a biome condition is enough to mark the whole
                // block biome-dependent.
                if (sourceSet.Style.Biome is not null)
                {
                    isBiomeDependent = true;
                }
            }
            matches[i] = isMatch;
        }

        return anyMatches;
    }
    
    public TerrainRendererBlockStyle? GetStyle(int block)
    {
        return _blockStyles[block];
    }

    public Task EnsureAccessible(int block)
    {
        _generators.EnsureBucketCreatedForIndex(block);
        return _generators[block].EnsureStarted(this, block);
    }

    /// <summary>
    /// When the sources are already available, generation runs straight away on the thread pool;
    /// otherwise the pool task first awaits the sources, and a failure in them surfaces from the
    /// returned task.
    /// </summary>
    public Task CreateGeneratorTask(int block)
    {
        var sourcesAccessibleTask = compiledStyleProvider.EnsureAccessible(block);
        if (sourcesAccessibleTask.IsCompletedSuccessfully)
        {
            return Task.Run(() => GenerateBlockStyle(block));
        }
        return Task.Run(async () =>
        {
            await sourcesAccessibleTask.ConfigureAwait(false);
            GenerateBlockStyle(block);
        });
    }
}
