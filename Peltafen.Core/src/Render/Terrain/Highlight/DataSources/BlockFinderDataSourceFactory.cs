/*
 * Parses the settings expression once and passes it to the block expression resolver. It then
 * builds one MatchMap over block-state ids that looks each id up in the registry and evaluates it.
 * That map is shared by every BlockFinderDataSource this factory creates, so verdicts cached while
 * preparing one rect are reused for later rects.
 */
using Peltafen.Geometry;
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Workspaces.Highlight.DataSources;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class BlockFinderDataSourceFactory : IHighlightBlockDataSourceFactory
{
    private MatchMap<int> _matchMap;
    private readonly ParsedExpression _expression;

    public BlockFinderDataSourceFactory(
        IBlockStateExpressionEvaluator evaluator,
        IBlockFinderHighlightDataSourceSettings settings, 
        Level.Abstractions.BlockRegistry.IBlockRegistry blockRegistry,
        BlockExpressionResolver blockExpressionResolver, string defaultNamespace)
    {
        Settings = settings;

        _expression = ExpressionParser.Parse(Settings.Expression.AsMemory(), defaultNamespace);
        
        // Resolution runs a single time, before the match map is built.
        blockExpressionResolver.ResolveExpression(_expression);
        
        // A null parse result makes the filter reject every state.
        _matchMap = new MatchMap<int>(blockState =>
        {
            if (_expression == null)
                return false;
            
            var blockStateDefinition = blockRegistry.GetBlockState(blockState);
            return evaluator.Match(_expression, blockStateDefinition);
        });
    }

    public void Dispose()
    {
    }
    
    public IBlockFinderHighlightDataSourceSettings Settings { get; }

    public IHighlightBlockDataSource CreateDataSource(BlockRect blockRect)
    {
        // A missing setting becomes short.MinValue or short.MaxValue, which leaves that side of
        // the band open.
        var options = new BlockFinderDataSourceOptions
        {
            MinY = (short?) Settings.MinY ?? short.MinValue,
            MaxY = (short?) Settings.MaxY ?? short.MaxValue
        };
        return new BlockFinderDataSource(blockRect, _matchMap, options);
    }
}
