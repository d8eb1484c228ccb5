/*
 * Splits styles into an overground set, which excludes underground-only styles, and an underground
 * set, which excludes overground-only styles. A style with neither flag appears in both, and each
 * set gets its own multi-biome provider. EnsureAccessible always prepares overground styles and
 * prepares underground styles only when asked, returning an already finished task when both sides
 * finish synchronously.
 */
using BlockRegistry = Peltafen.Level.Abstractions.BlockRegistry.IBlockRegistry;
using Peltafen.Core.Render.Terrain.StyleGenerator;

namespace Peltafen.Core.Render.Terrain.StyleProvider;

public class TerrainRendererStyleProvider : ITerrainRendererBlockStyleProvider
{
    private readonly TerrainRendererMultiBiomeStyleProvider _overground;
    private readonly TerrainRendererMultiBiomeStyleProvider _underground;

    public TerrainRendererStyleProvider(
        List<CompiledStyle> styles, 
        TerrainRendererBlockStylesGenerator generator)
    {
        _overground = new TerrainRendererMultiBiomeStyleProvider(
            generator, 
            styles.Where(s => !s.IsUndergroundOnly).ToList(),
            generator.BiomeExpressionEvaluator,
            generator.BiomeRegistry);
        _underground = new TerrainRendererMultiBiomeStyleProvider(
            generator, 
            styles.Where(s => !s.IsOvergroundOnly).ToList(),
            generator.BiomeExpressionEvaluator,
            generator.BiomeRegistry);
    }
    
    public Task EnsureAccessible(
        ReadOnlyMemory<int> blocks, 
        ReadOnlyMemory<int> blockStates, 
        ReadOnlyMemory<int>? biomes,
        bool includeUnderground)
    {
        if (!includeUnderground)
        {
            return _overground.EnsureAccessible(blocks, blockStates, biomes);
        }
        
        // Both sides are started before either is checked, so they can be prepared concurrently.
        var overgroundAccessible = _overground.EnsureAccessible(blocks, blockStates, biomes);
        var undergroundAccessible = _underground.EnsureAccessible(blocks, blockStates, biomes);
        // A task that faulted is not completed successfully, so it is returned or awaited below
        // and its failure reaches the caller.
        if (overgroundAccessible.IsCompletedSuccessfully && undergroundAccessible.IsCompletedSuccessfully)
        {
            return Task.CompletedTask;
        }
        if (!overgroundAccessible.IsCompletedSuccessfully && !undergroundAccessible.IsCompletedSuccessfully)
        {
            var tasks = new[] { overgroundAccessible, undergroundAccessible }.AsSpan();
            return Task.WhenAll(tasks);
        }
        // When only one side is unfinished, that task is returned directly instead of being
        // wrapped.
        return overgroundAccessible.IsCompletedSuccessfully ? undergroundAccessible : overgroundAccessible;
    }

    public TerrainRendererBlockStyle? GetOvergroundStyle(int blockState, int? biome)
    {
        return _overground.GetStyle(blockState, biome);
    }

    public TerrainRendererBlockStyle? GetUndergroundStyle(int blockState, int? biome)
    {
        return _underground.GetStyle(blockState, biome);
    }
}
