/*
 * Holds the highlighters for one block rectangle. At construction it asks the highlight service
 * for block-level highlighters for the rectangle and chunk-level highlighters for the same area
 * converted to chunk coordinates with the world metrics. Each set is kept as a dictionary from
 * data source to visualization, plus a list of its data sources. IsInterestedInBlocks lets every
 * block data source prepare from block-state and biome data. Draw renders all chunk highlights and
 * then all block highlights, and Dispose disposes every data source.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.Processing;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight;

public class TerrainHighlightState<TPixel> : IDisposable where TPixel : unmanaged, IPixel<TPixel>
{
    private readonly WorldMetrics _worldMetrics;

    public Dictionary<IHighlightBlockDataSource, IHighlightBlockVisualization<TPixel>> BlockHighlighters { get; }
    public List<IHighlightBlockDataSource> BlockDataSources { get; }

    public Dictionary<IHighlightChunkDataSource, IHighlightChunkVisualization<TPixel>> ChunkHighlighters { get; }
    public List<IHighlightChunkDataSource> ChunkDataSources { get; }


    public TerrainHighlightState(BlockRect blockRect, IHighlightService<TPixel> highlightService,
        WorldMetrics worldMetrics)
    {
        _worldMetrics = worldMetrics;
        BlockRect = blockRect;
        HighlightService = highlightService;
        // The service decides how the data-source rectangle relates to the drawn rectangle; it is
        // stored separately from BlockRect.
        DataSourceBlockRect = HighlightService.GetDataSourceRect(BlockRect);
        BlockHighlighters =
            new Dictionary<IHighlightBlockDataSource, IHighlightBlockVisualization<TPixel>>(
                HighlightService.GetBlockHighlighters(BlockRect));
        // ToList takes a snapshot of the keys at construction, so later changes to the dictionary
        // do not show up in this list.
        BlockDataSources = BlockHighlighters.Keys.ToList();
        ChunkHighlighters =
            new Dictionary<IHighlightChunkDataSource, IHighlightChunkVisualization<TPixel>>(
                HighlightService.GetChunkHighlighters(BlockRect.ToChunkRect(_worldMetrics)));
        ChunkDataSources = ChunkHighlighters.Keys.ToList();
    }

    public IHighlightService<TPixel> HighlightService { get; }

    public BlockRect BlockRect { get; }
    public BlockRect DataSourceBlockRect { get; }

    public void Draw(TerrainRendererState<TPixel> rendererState)
    {
        // Chunk highlights are drawn first, so block highlights are drawn after them on the same
        // renderer state.
        foreach (var (source, renderer) in ChunkHighlighters)
        {
            renderer.Draw(source, rendererState);
        }

        foreach (var (source, renderer) in BlockHighlighters)
        {
            renderer.Draw(source, rendererState);
        }
    }

    public void Dispose()
    {
        // Only the data sources are disposed here; the visualization values are left alone.
        foreach (var (source, _) in BlockHighlighters)
        {
            source.Dispose();
        }

        foreach (var (source, _) in ChunkHighlighters)
        {
            source.Dispose();
        }
    }

    public bool IsInterestedInBlocks(System.ReadOnlyMemory<int> blockStates, System.ReadOnlyMemory<int> biomes)
    {
        var anyInterest = false;
        // There is no break on the first true result, so Prepare runs on every block data source,
        // not just up to the first interested one.
        foreach (var (source, _) in BlockHighlighters)
        {
            var interest = source.Prepare(blockStates, biomes);
            if (interest)
            {
                anyInterest = true;
            }
        }

        return anyInterest;
    }
}
