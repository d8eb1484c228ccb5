/*
 * Parses the settings expression once. It wraps that expression, together with a biome registry
 * lookup, in one MatchMap that every data source it creates shares. Because the map is shared,
 * each biome index is evaluated at most once across all rects, except when threads race on a new
 * entry. CreateDataSource turns the optional Y bounds from the settings into concrete short
 * bounds.
 */
using Peltafen.Geometry;
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Workspaces.Highlight.DataSources;
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class BiomeFinderDataSourceFactory : IHighlightBlockDataSourceFactory
{
    private MatchMap<int> _biomeMatchMap;
    private readonly ParsedExpression _expression;
    private readonly WorldMetrics _worldMetrics;

    public BiomeFinderDataSourceFactory(
        IBiomeExpressionEvaluator biomeExpressionEvaluator,
        IBiomeFinderHighlightDataSourceSettings settings, 
        IBiomeRegistry biomeRegistry,
        WorldMetrics worldMetrics, string defaultNamespace)
    {
        Settings = settings;
        _worldMetrics = worldMetrics;

        _expression = ExpressionParser.Parse(Settings.Expression.AsMemory(), defaultNamespace);
        // If parsing yields null, every biome is rejected, and no block is highlighted.
        _biomeMatchMap = new MatchMap<int>(biome =>
        {
            if (_expression == null)
                return false;
            
            return biomeExpressionEvaluator.Match(_expression, biomeRegistry.GetBiome(biome));
        });
    }
    
    public IBiomeFinderHighlightDataSourceSettings Settings { get; }

    public void Dispose()
    {
    }

    public IHighlightBlockDataSource CreateDataSource(BlockRect blockRect)
    {
        // A missing bound becomes the extreme short value, so that side of the band is unlimited.
        var options = new BiomeFinderDataSourceOptions
        {
            MinY = (short?) Settings.MinY ?? short.MinValue,
            MaxY = (short?) Settings.MaxY ?? short.MaxValue
        };
        return new BiomeFinderDataSource(blockRect, _biomeMatchMap, options, _worldMetrics);
    }
}
