/*
 * Solves every compiled style's selector against a block once and keeps, in the styles' original
 * order, each style whose solved selector is not False together with that solved expression.
 * Generation runs through a generator entry per block started by EnsureAccessible, and the list is
 * published with a volatile write before the entry is marked finished. GetStyleSources reads only
 * that published list and throws when it has not been produced yet.
 */
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Expressions;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Common;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class CompiledStyleProvider(
    IBlockExpressionSolver solver, 
    IReadOnlyList<CompiledStyle> styles,  
    IBlockRegistry blockRegistry) : ICompiledStyleProvider, IGeneratorFactory
{
    private readonly BucketArray<IReadOnlyList<CompiledStyleRef>> _styleSources = new(256);
    private readonly BucketArray<GeneratorEntry> _generators = new(256);
    
    public IReadOnlyList<CompiledStyleRef> GetStyleSources(int block)
    {
        // An empty slot means EnsureAccessible has not completed for this block, so this throws
        // with the block's name rather than returning null.
        return _styleSources[block] ?? 
               throw new InvalidOperationException($"Style sources are not generated for block {blockRegistry.GetBlock(block).Name}");
    }

    public Task EnsureAccessible(int block)
    {
        _generators.EnsureBucketCreatedForIndex(block);
        return _generators[block].EnsureStarted(this, block);
    }

    private void GenerateStyleSources(int block)
    {
        var list = new List<CompiledStyleRef>();
        var blockEntry = blockRegistry.GetBlock(block);
        
        for (var i = 0; i < styles.Count; i++)
        {
            var style = styles[i];
            var solvedExpression = solver.SolveForBlock(style.Selector, blockEntry);
            // A style whose selector can never match this block is dropped, so later stages never
            // evaluate it.
            if (solvedExpression == ParsedExpression.False)
            {
                continue;
            }
            
            list.Add(
                new CompiledStyleRef
                {
                    Style = style,
                    SolvedExpression = solvedExpression
                });
        }
        // The bucket must exist before the slot can be written by reference; the list is written
        // before Finished so waiters see it.
        _styleSources.EnsureBucketCreatedForIndex(block);
        Volatile.Write(ref _styleSources[block]!, list);
        _generators[block].Finished();
    }

    public Task CreateGeneratorTask(int block)
    {
        return Task.Run(() => GenerateStyleSources(block));
    }
}
