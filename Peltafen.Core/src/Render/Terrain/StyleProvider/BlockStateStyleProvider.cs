/*
 * Decides, for each block state, whether it needs a terrain style of its own apart from its
 * block's style, and builds one when it does. EnsureAccessible starts a per-state generator entry;
 * CreateGeneratorTask waits until the compiled style provider can serve the state's block, then
 * runs GenerateEntry on the thread pool. GenerateEntry reads the block's style sources, evaluates
 * each against the state and stores either a new style or nothing.
 */
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Expressions;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class BlockStateStyleProvider : IGeneratorFactory
{
    /// <summary>
    /// Shared by every instance; incremented atomically each time a per-state style is built.
    /// </summary>
    public static int GeneratedStyleCount = 0;
        
    private readonly ICompiledStyleProvider _compiledStyleProvider;
    private readonly IBlockStateExpressionEvaluator _blockStateExpressionEvaluator;
    private readonly IBlockRegistry _blockRegistry;
    private readonly TerrainRendererBlockStylesGenerator _generator;
    private readonly bool _skipBiomeIndependent;
    private readonly BucketArray<TerrainRendererBlockStyle?> _blockStateStyles = new(256);
    private readonly BucketArray<GeneratorEntry> _generators = new(256);

    public BlockStateStyleProvider(ICompiledStyleProvider compiledStyleProvider, IBlockStateExpressionEvaluator blockStateExpressionEvaluator, IBlockRegistry blockRegistry, TerrainRendererBlockStylesGenerator generator, bool skipBiomeIndependent)
    {
        _compiledStyleProvider = compiledStyleProvider;
        _blockStateExpressionEvaluator = blockStateExpressionEvaluator;
        _blockRegistry = blockRegistry;
        _generator = generator;
        _skipBiomeIndependent = skipBiomeIndependent;
    }

    public Task EnsureAccessible(int blockState)
    {
        _generators.EnsureBucketCreatedForIndex(blockState);
        return _generators[blockState].EnsureStarted(this, blockState);
    }

    /// <summary>
    /// Returns null when no separate style was stored for the state, including before its entry
    /// finishes.
    /// </summary>
    public TerrainRendererBlockStyle? GetStyle(int blockState)
    {
        return _blockStateStyles[blockState];
    }

    private void ApplyStyles(IReadOnlyList<CompiledStyleRef> styleSources,
                            ReadOnlySpan<bool> matches,
                            TerrainRendererBlockStyle terrainStyle,
                            IBlockState blockState)
    {
        // Matched sources are applied in list order onto the same style object.
        for(int j = 0; j < styleSources.Count; j++) {
            if(matches[j])
                _generator.Apply(styleSources[j].Style, blockState.Block, terrainStyle);
        }
    }

    private void GenerateEntry(int blockState)
    {
        try {
            // The bucket is created first, so the slot exists even for states that return early
            // and keep a null style.
            _blockStateStyles.EnsureBucketCreatedForIndex(blockState);
            int block = _blockRegistry.GetBlockIndexFromState(blockState);
            // A state with no properties is skipped and keeps a null style.
            if(_blockRegistry.GetBlockState(blockState).PropertiesList.Count == 0)
                return;
            var styleSources = _compiledStyleProvider.GetStyleSources(block);
            if(styleSources.Count == 0)
                return;

            var blockStateStyle = GenerateBlockStateStyle(blockState, styleSources);
            Volatile.Write(ref _blockStateStyles[blockState], blockStateStyle);
        } finally {
            _generators[blockState].Finished();
        }
    }

    private TerrainRendererBlockStyle? GenerateBlockStateStyle(int blockState, IReadOnlyList<CompiledStyleRef> styleSources)
    {
        Span<bool> matches = stackalloc bool[styleSources.Count];
        if(!IsMatch(blockState, styleSources, matches, out var isStateDependent, out var isBiomeDependent))
            return null;
        if(!isStateDependent)
            return null; // Block is already separate, no need to regenerate it per state
        // With _skipBiomeIndependent set, a state gets a style only if at least one matched source
        // has a biome condition.
        if(_skipBiomeIndependent && !isBiomeDependent)
            return null;

        Interlocked.Increment(ref GeneratedStyleCount);
        var blockStateStyle = new TerrainRendererBlockStyle();
        ApplyStyles(styleSources, matches, blockStateStyle, _blockRegistry.GetBlockState(blockState));
        return blockStateStyle;
    }

    /// <summary>
    /// Fills matches with one flag per source and reports whether any matched. Sources whose solved
    /// expression is ParsedExpression.True match without evaluation and do not make the state
    /// dependent; only a passing evaluated expression does. Biome dependence counts matched sources
    /// only. Example: a True source without biome plus a failing expression returns true but
    /// state-independent, so GenerateBlockStateStyle returns null.
    /// </summary>
    private bool IsMatch(int blockState, IReadOnlyList<CompiledStyleRef> styleSources, Span<bool> matches, out bool isStateDependent, out bool isBiomeDependent)
    {
        var anyStyleMatched = false;
        isStateDependent = false;
        isBiomeDependent = false;
        for(int j = 0; j < styleSources.Count; j++) {
            var styleRef = styleSources[j];
            if(styleRef.SolvedExpression == ParsedExpression.True) {
                if(styleRef.Style.Biome != null)
                    isBiomeDependent = true;
                matches[j] = true;
                anyStyleMatched = true;
            } else {
                var result = _blockStateExpressionEvaluator.Match(styleRef.SolvedExpression, _blockRegistry.GetBlockState(blockState));
                matches[j] = result;
                if(!result)
                    continue;
                if(styleRef.Style.Biome != null)
                    isBiomeDependent = true;
                isStateDependent = true;
                anyStyleMatched = true;
            }
        }

        return anyStyleMatched;
    }

    public Task CreateGeneratorTask(int blockState)
    {
        // The compiled provider is keyed by block, so the state is mapped to its block first; if
        // that block is already accessible, no await is needed before generating.
        var task = _compiledStyleProvider.EnsureAccessible(_blockRegistry.GetBlockIndexFromState(blockState));
        if(task.IsCompletedSuccessfully)
            return Task.Run(() =>
            {
                GenerateEntry(blockState);
            });
        return Task.Run(async () =>
        {
            await task.ConfigureAwait(false);
            GenerateEntry(blockState);
        });
    }
}
