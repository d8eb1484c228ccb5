/*
 * Narrows another compiled style provider's per-block style list to the styles that apply to one
 * biome, fixed at construction. A caller first awaits EnsureAccessible for a block, which waits
 * for the wrapped provider and then starts the block's generator entry, passing this object as the
 * factory. CreateGeneratorTask runs GenerateStyleSources on the thread pool, which filters the
 * list, publishes it and marks the entry finished. Only after that may GetStyleSources be called
 * for the block.
 */
using System.Text.RegularExpressions;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Expressions;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class BiomeFilteringCompiledStyleProvider : ICompiledStyleProvider, IGeneratorFactory
{
    private readonly IBiomeExpressionEvaluator _evaluator;
    private readonly ICompiledStyleProvider _provider;
    private readonly IBiome? _biome;
    private readonly IBlockRegistry _blockRegistry;
    /// <summary>
    /// Both arrays are indexed by block and grown one bucket at a time; a null slot in
    /// _styleSources means the block has not been generated yet.
    /// </summary>
    private readonly BucketArray<IReadOnlyList<CompiledStyleRef>> _styleSources = new(256);
    private readonly BucketArray<GeneratorEntry> _generators = new(256);

    public BiomeFilteringCompiledStyleProvider(ICompiledStyleProvider provider, int? biome, IBiomeExpressionEvaluator evaluator, IBiomeRegistry biomeRegistry, IBlockRegistry blockRegistry)
    {
        _provider = provider;
        _evaluator = evaluator;
        _blockRegistry = blockRegistry;
        // With no biome, only styles that carry no biome condition survive filtering.
        _biome = !biome.HasValue ? 
            null :
            biomeRegistry.GetBiome(biome.Value);
    }

    public IReadOnlyList<CompiledStyleRef> GetStyleSources(int block)
    {
        var sources = _styleSources[block];
        if(sources is null)
            throw new InvalidOperationException("Style sources are not generated for block " +
                                                _blockRegistry.GetBlock(block).Name);
        return sources;
    }

    public Task EnsureAccessible(int block)
    {
        _generators.EnsureBucketCreatedForIndex(block);
        var task = _provider.EnsureAccessible(block);
        // When the wrapped provider is already done, the entry is started directly; otherwise a
        // thread-pool task awaits it first, so a block is not filtered before its unfiltered list
        // exists.
        if(task.IsCompletedSuccessfully)
            return _generators[block].EnsureStarted(this, block);
        return Task.Run(async () =>
        {
            await task.ConfigureAwait(false);
            await _generators[block].EnsureStarted(this, block).ConfigureAwait(false);
        });
    }

    public void GenerateStyleSources(int block)
    {
        var unfilteredStyles = _provider.GetStyleSources(block);
        var finalStyles = FilterStyleSources(unfilteredStyles);
        _styleSources.EnsureBucketCreatedForIndex(block);
        // The list is published with a volatile write before Finished is called, so the slot is
        // set by the time the entry reports completion.
        Volatile.Write(ref _styleSources[block], finalStyles);
        _generators[block].Finished();
    }

    private IReadOnlyList<CompiledStyleRef> FilterStyleSources(IReadOnlyList<CompiledStyleRef> sources)
    {
        Span<bool> matches = stackalloc bool[sources.Count];
        int matchCount = 0;
        for(int i = 0; i < sources.Count; i++) {
            var source = sources[i];
            if(source.Style.Biome == null) {
                matches[i] = true;
                matchCount++;
            } else if(_biome == null) {
                matches[i] = false;
            } else {
                var match = _evaluator.Match(source.Style.Biome, _biome);
                matches[i] = match;
                if(match)
                    matchCount++;
            }
        }

        // Example: sources with no biome, a matching biome and a failing biome give matchCount 2,
        // so a new list holding the first two in their original order is returned; all matching
        // returns the input list itself, none returns a shared empty array.
        if(matchCount == sources.Count)
            return sources;
        if(matchCount == 0)
            return Array.Empty<CompiledStyleRef>();
        var newSources = new List<CompiledStyleRef>(matchCount);
        for(int i = 0; i < sources.Count; i++) {
            if(matches[i])
                newSources.Add(sources[i]);
        }
        return newSources;
    }

    public Task CreateGeneratorTask(int block)
    {
        return Task.Run(() =>
        {
            GenerateStyleSources(block);
        });
    }
}
