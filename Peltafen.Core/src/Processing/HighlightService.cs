/*
 * Turns the enabled highlight setting items into block and chunk highlighters once, at
 * construction, then hands out per-render data source and visualization pairs. Each item is
 * matched by exact string on its data source and visualization names. Its JSON settings are
 * deserialized, and any missing value is filled from the visualization's defaults and clamped. An
 * item gets a highlighter only when both its data source and its visualization are recognised;
 * anything else is silently dropped. GetDataSourceRect tells callers how far beyond the render
 * rectangle data must be loaded so that every highlighter's data source is covered.
 */
using DynamicModel.Idm;
using DynamicModel.Idm.Json;
using SixLabors.ImageSharp;
using Peltafen.Core.Expressions;
using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Model.Workspaces.Highlight.DataSources;
using Peltafen.Core.Model.Workspaces.Highlight.Visualizations;
using Peltafen.Core.Parsers;
using Peltafen.Core.Render.Terrain.Highlight;
using Peltafen.Core.Render.Terrain.Highlight.DataSources;
using Peltafen.Core.Render.Terrain.Highlight.Visualizations;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Processing;

/// <summary>
/// Generic over an ImageSharp pixel type so the created visualizations draw directly in the
/// renderer's pixel format.
/// </summary>
public class HighlightService<TPixel> : IHighlightService<TPixel>
    where TPixel : unmanaged, SixLabors.ImageSharp.PixelFormats.IPixel<TPixel>
{
    private readonly IBiomeRegistry _biomeRegistry;
    private readonly BlockExpressionResolver _blockExpressionResolver;
    /// <summary>
    /// Used for block-to-chunk coordinate conversion in GetDataSourceRect and passed on to the
    /// chunk-rect visualization and the biome finder data source.
    /// </summary>
    private readonly WorldMetrics _worldMetrics;
    private readonly string _defaultNamespace;

    public HighlightService(IHighlightSettings settings, IFactory factory, IBiomeExpressionEvaluator biomeExpressionEvaluator, IBlockRegistry blockRegistry, IBlockStateExpressionEvaluator blockStateExpressionEvaluator, IBiomeRegistry biomeRegistry, BlockExpressionResolver blockExpressionResolver, WorldMetrics worldMetrics, string defaultNamespace)
    {
        // The factory, evaluators and registry must be assigned before the two highlighter lists
        // below are built, because the iterators that build them read those members.
        _worldMetrics = worldMetrics;
        _defaultNamespace = defaultNamespace;

        Factory = factory;
        BiomeExpressionEvaluator = biomeExpressionEvaluator;
        BlockRegistry = blockRegistry;
        BlockStateExpressionEvaluator = blockStateExpressionEvaluator;
        _biomeRegistry = biomeRegistry;
        _blockExpressionResolver = blockExpressionResolver;

        // Copying into a List runs the lazy iterator exactly once, here, so JSON deserialization
        // happens in the constructor and any exception it throws surfaces from it.
        BlockHighlighters = new List<BlockHighlighter<TPixel>>(CreateBlockHighlighters(settings.Items));
        ChunkHighlighters = new List<ChunkHighlighter<TPixel>>(CreateChunkHighlighters(settings.Items));
    }

    /// <summary>
    /// Yields a chunk highlighter only for an enabled item whose DataSource is "InhabitedTime" and
    /// whose Visualization is "ChunkRect"; the comparisons are ordinal and case-sensitive.
    /// </summary>
    private IEnumerable<ChunkHighlighter<TPixel>> CreateChunkHighlighters(IList<IHighlightItem> highlighterItemSettings)
    {
        foreach (var highlighterItemSetting in highlighterItemSettings.Where(i => i.IsEnabled))
        {
            IHighlightChunkDataSourceFactory? chunkDataSourceFactory = null;
            IHighlightChunkVisualizationFactory<TPixel>? visualizationFactory = null;

            if (highlighterItemSetting.DataSource == "InhabitedTime")
            {
                chunkDataSourceFactory = new InhabitedTimeDataSourceFactory();
            }

            if (highlighterItemSetting.Visualization == "ChunkRect")
            {
                var defaultSettings = ChunkRectVisualizationSettings.GetDefault();

                // Blank settings fall back to a factory-created settings object; the
                // null-conditional reads below also tolerate a null deserialization result, so
                // each field then comes from the defaults.
                var chunkRectVisualizationSettings = String.IsNullOrWhiteSpace(highlighterItemSetting.VisualizationSettings)
                    ? Factory.Create<IChunkRectHighlightVisualizationSettings>()
                    : Factory.DeserializeFromJson<IChunkRectHighlightVisualizationSettings>(highlighterItemSetting.VisualizationSettings);

                // An unparsable or missing color uses the default color, and opacity is clamped to
                // 0..100 (150 becomes 100, -5 becomes 0); the marker values and sizes are taken as
                // given without clamping.
                var visualizationSettings = new ChunkRectVisualizationSettings
                {
                    Color = ColorParser.TryParseRgb(chunkRectVisualizationSettings?.Color, out var rgb32) ? Color.FromPixel(rgb32) : defaultSettings.Color,
                    Opacity = Math.Max(0, Math.Min(100, chunkRectVisualizationSettings?.Opacity ?? defaultSettings.Opacity)),
                    SmallestMarkerValue = chunkRectVisualizationSettings?.SmallestMarkerValue ?? defaultSettings.SmallestMarkerValue,
                    LargestMarkerValue = chunkRectVisualizationSettings?.LargestMarkerValue ?? defaultSettings.LargestMarkerValue,
                    SmallestMarkerSize = chunkRectVisualizationSettings?.SmallestMarkerSize ?? defaultSettings.SmallestMarkerSize,
                    LargestMarkerSize = chunkRectVisualizationSettings?.LargestMarkerSize ?? defaultSettings.LargestMarkerSize
                };

                visualizationFactory = new ChunkRectVisualizationFactory<TPixel>(visualizationSettings, _worldMetrics);
            }

            // An item missing either half, such as InhabitedTime with an unknown visualization,
            // produces no highlighter.
            if (chunkDataSourceFactory is not null && visualizationFactory is not null)
            {
                yield return new ChunkHighlighter<TPixel>(chunkDataSourceFactory, visualizationFactory);
            }
        }
    }

    public IBlockStateExpressionEvaluator BlockStateExpressionEvaluator { get; }

    public IFactory Factory { get; }

    /// <summary>
    /// Yields a block highlighter for "BlockFinder" or "BiomeFinder" data sources combined with the
    /// "BlockOverlay" visualization. Unlike chunk highlighters, these data sources need non-blank
    /// DataSourceSettings; without them no data source is created and the item is dropped.
    /// </summary>
    private IEnumerable<BlockHighlighter<TPixel>> CreateBlockHighlighters(IEnumerable<IHighlightItem> highlighterItemSettings)
    {
        foreach (var highlighterItemSetting in highlighterItemSettings.Where(i => i.IsEnabled))
        {
            IHighlightBlockDataSourceFactory? blockDataSourceFactory = null;
            IHighlightBlockVisualizationFactory<TPixel>? visualizationFactory = null;

            if (highlighterItemSetting.DataSource == "BlockFinder" && !String.IsNullOrWhiteSpace(highlighterItemSetting.DataSourceSettings))
            {
                var dataSourceSettings = Factory.DeserializeFromJson<IBlockFinderHighlightDataSourceSettings>(highlighterItemSetting.DataSourceSettings);
                blockDataSourceFactory = new BlockFinderDataSourceFactory(BlockStateExpressionEvaluator, dataSourceSettings, BlockRegistry, _blockExpressionResolver, _defaultNamespace);
            }
            else if (highlighterItemSetting.DataSource == "BiomeFinder" && !String.IsNullOrWhiteSpace(highlighterItemSetting.DataSourceSettings))
            {
                var dataSourceSettings = Factory.DeserializeFromJson<IBiomeFinderHighlightDataSourceSettings>(highlighterItemSetting.DataSourceSettings);
                blockDataSourceFactory = new BiomeFinderDataSourceFactory(BiomeExpressionEvaluator, dataSourceSettings, _biomeRegistry, _worldMetrics, _defaultNamespace);
            }

            if (highlighterItemSetting.Visualization == "BlockOverlay")
            {
                var defaultSettings = DotVisualizationSettings.GetDefault();

                var dotVisualizationSettings = String.IsNullOrWhiteSpace(highlighterItemSetting.VisualizationSettings)
                    ? Factory.Create<IDotHighlightVisualizationSettings>()
                    : Factory.DeserializeFromJson<IDotHighlightVisualizationSettings>(highlighterItemSetting.VisualizationSettings);

                // The main color is resolved first because the fill color below falls back to it,
                // not to the default fill color.
                var color = ColorParser.TryParseRgb(dotVisualizationSettings?.Color, out var rgb) ? Color.FromPixel(rgb) : defaultSettings.Color;

                // Every size is clamped to 0..30 and every opacity to 0..100; for example, Size 45
                // becomes 30 and BorderOpacity -10 becomes 0. Fill, border and outline colors use
                // the fallback when parsing fails.
                var visualizationSettings = new DotVisualizationSettings
                {
                    Color = color,
                    Size = Math.Max(0, Math.Min(30, dotVisualizationSettings?.Size ?? defaultSettings.Size)),
                    Opacity = Math.Max(0, Math.Min(100, dotVisualizationSettings?.Opacity ?? defaultSettings.Opacity)),
                    FillColor = ColorParser.TryParseRgb(dotVisualizationSettings?.FillColor, out var fillColor) ? Color.FromPixel(fillColor) : color,
                    FillSize = Math.Max(0, Math.Min(30, dotVisualizationSettings?.FillSize ?? defaultSettings.FillSize)),
                    FillOpacity = Math.Max(0, Math.Min(100, dotVisualizationSettings?.FillOpacity ?? defaultSettings.FillOpacity)),
                    BorderColor = ColorParser.TryParseRgb(dotVisualizationSettings?.BorderColor, out var borderColor) ? Color.FromPixel(borderColor) : defaultSettings.BorderColor,
                    BorderSize = Math.Max(0, Math.Min(30, dotVisualizationSettings?.BorderSize ?? defaultSettings.BorderSize)),
                    BorderOpacity = Math.Max(0, Math.Min(100, dotVisualizationSettings?.BorderOpacity ?? defaultSettings.BorderOpacity)),
                    OutlineColor = ColorParser.TryParseRgb(dotVisualizationSettings?.OutlineColor, out var outlineColor) ? Color.FromPixel(outlineColor) : defaultSettings.OutlineColor,
                    OutlineSize = Math.Max(0, Math.Min(30, dotVisualizationSettings?.OutlineSize ?? defaultSettings.OutlineSize)),
                    OutlineOpacity = Math.Max(0, Math.Min(100, dotVisualizationSettings?.OutlineOpacity ?? defaultSettings.OutlineOpacity))
                };

                visualizationFactory = new DotVisualizationFactory<TPixel>(visualizationSettings);
            }

            if (blockDataSourceFactory is not null && visualizationFactory is not null)
            {
                yield return new BlockHighlighter<TPixel>(blockDataSourceFactory, visualizationFactory);
            }
        }
    }

    public IBiomeExpressionEvaluator BiomeExpressionEvaluator { get; }
    public IBlockRegistry BlockRegistry { get; }
    public IReadOnlyList<BlockHighlighter<TPixel>> BlockHighlighters { get; }
    public IReadOnlyList<ChunkHighlighter<TPixel>> ChunkHighlighters { get; }

    /// <summary>
    /// Reversed, so the last configured highlighter comes first. The Select is lazy: each
    /// enumeration builds a new visualization for blockRect and a new data source for the
    /// highlighter's own data source rect, which can differ from blockRect.
    /// </summary>
    public IEnumerable<KeyValuePair<IHighlightBlockDataSource, IHighlightBlockVisualization<TPixel>>> GetBlockHighlighters(BlockRect blockRect)
    {
        return BlockHighlighters
            .Reverse()
            .Select(highlighter =>
            {
                var visualization = highlighter.CreateVisualization(blockRect);
                return new KeyValuePair<IHighlightBlockDataSource, IHighlightBlockVisualization<TPixel>>(highlighter.CreateDataSource(highlighter.GetDataSourceRect(blockRect)), visualization);
            });
    }

    /// <summary>
    /// Same pairing as GetBlockHighlighters, but for chunk highlighters over a chunk rectangle,
    /// again newest-configured first and created anew on each enumeration.
    /// </summary>
    public IEnumerable<KeyValuePair<IHighlightChunkDataSource, IHighlightChunkVisualization<TPixel>>> GetChunkHighlighters(ChunkRect chunkRect)
    {
        return ChunkHighlighters
            .Reverse()
            .Select(highlighter =>
            {
                var visualization = highlighter.CreateVisualization(chunkRect);
                return new KeyValuePair<IHighlightChunkDataSource, IHighlightChunkVisualization<TPixel>>(highlighter.CreateDataSource(highlighter.GetDataSourceRect(chunkRect)), visualization);
            });
    }

    /// <summary>
    /// Returns the bounding rectangle of the render rect and every highlighter's data source rect.
    /// With no highlighters, the input is returned unchanged.
    /// </summary>
    public BlockRect GetDataSourceRect(BlockRect renderRequestBlockRect)
    {
        var highlightBlockRect = renderRequestBlockRect;

        foreach (var blockHighlighter in BlockHighlighters)
        {
            // Each highlighter is asked about the original request rect, not the growing union, so
            // the result does not compound across highlighters.
            highlightBlockRect = BlockRect.BoundsRectOf(highlightBlockRect, blockHighlighter.GetDataSourceRect(renderRequestBlockRect));
        }

        foreach (var chunkHighlighter in ChunkHighlighters)
        {
            // Chunk highlighters work in chunk coordinates, so the request is converted to a chunk
            // rect and their answer is converted back to blocks before the union is taken.
            highlightBlockRect = BlockRect.BoundsRectOf(highlightBlockRect, chunkHighlighter.GetDataSourceRect(renderRequestBlockRect.ToChunkRect(_worldMetrics)).ToBlockRect(_worldMetrics));
        }

        return highlightBlockRect;
    }
}
