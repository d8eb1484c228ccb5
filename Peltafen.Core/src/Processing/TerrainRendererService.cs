/*
 * Turns batches of terrain render requests into chunk processor work and hands that work to the
 * chunk processor service. The constructor stores the injected providers and settings and derives
 * the renderer and slice options once. It creates a shadow caster pool only when the options
 * enable shadows. StartRenderAsync wraps each render request in a ref-counted
 * TerrainRendererChunkProcessorRequest that shares those options and providers. Each request may
 * register shadowmap requests in a dictionary that all requests in the batch share. All work is
 * enqueued in a single call, and the method's own references are released afterwards. Dispose
 * releases the shadow caster pool and the injected shadow map source.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Core.BlockModelRender;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Model.Workspaces.Highlight;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Core.Tags;
using Peltafen.Core.Textures;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.DataSources;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Processing;

public class TerrainRendererService<TPixel> : ITerrainRendererService<TPixel>, IDisposable where TPixel : unmanaged, IPixel<TPixel>
{
  /// <summary>
  /// This is null when shadows are disabled. Dispose and StartRenderAsync check for null before
  /// using it.
  /// </summary>
  private readonly ShadowCasterPool _shadowCasterPool;
  private readonly TerrainRendererOptions _renderOptions;
  private readonly SliceGeneratorOptions _sliceGeneratorOptions;
  private readonly WorldMetrics _worldMetrics;
  private readonly WorldType _worldType;

  public TerrainRendererService(
    IWorldDimension worldDimension,
    IWorldRegistry registry,
    ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
    ITerrainRendererBlockStyleProvider blockStyleProvider,
    TerrainRendererBlockStylesGenerator blockStylesGenerator,
    ISlicerSettings slicerSettings,
    IRendererSettings rendererSettings,
    IChunkProcessorService chunkProcessorService,
    IBlockImageProvider modelRenderProvider,
    IBlockFilterSettings filterSettings,
    IHighlightSettings highlightSettings,
    ITerrainRendererBiomeTintsProvider biomeTintsProvider,
    ITerrainRendererBiomeColorProvider biomeColorProvider,
    IHighlightService<TPixel> highlightService,
    BlockTagAssociations blockTagAssociations,
    BlockStateTagNameAssociations blockStateTagNameAssociations,
    WorldMetrics worldMetrics,
    WorldType worldType,
    IBlockModelShadowMapSource blockModelShadowMapSource)
  {
    WorldDimension = worldDimension;
    Registry = registry;
    SliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
    BlockStylesGenerator = blockStylesGenerator;
    BlockStyleProvider = blockStyleProvider;
    BiomeTintsProvider = biomeTintsProvider;
    BiomeColorProvider = biomeColorProvider;
    HighlightService = highlightService;
    BlockTagAssociations = blockTagAssociations;
    BlockStateTagNameAssociations = blockStateTagNameAssociations;
    SlicerSettings = slicerSettings;
    RendererSettings = rendererSettings;
    ChunkProcessorService = chunkProcessorService;
    ModelRenderProvider = modelRenderProvider;
    FilterSettings = filterSettings;
    HighlightSettings = highlightSettings;
    BlockModelShadowMapSource = blockModelShadowMapSource;

    // The options are computed once here, so later changes to the settings objects do not reach
    // requests started by this instance.
    _renderOptions = RendererSettings.ToRendererOptions(
      HighlightSettings,
      BlockStyleProvider,
      BlockStylesGenerator,
      Registry.BlockRegistry,
      WorldDimension
    );
    // The pool takes the sun angles and shadow smoothing from the derived options, so shadow setup
    // follows the same settings as rendering.
    _shadowCasterPool = _renderOptions.UseShadows ?
        new ShadowCasterPool(_renderOptions.SunAltitudeAngle, _renderOptions.SunDirectionAngle, _renderOptions.ShadowOpacitySmoothing, worldMetrics, BlockModelShadowMapSource, true) :
        null;

    _sliceGeneratorOptions = SlicerSettings.ToSliceGeneratorOptions(FilterSettings.IsEnabled);
    _worldMetrics = worldMetrics;
    _worldType = worldType;
  }

  public TerrainRendererBlockStylesGenerator BlockStylesGenerator { get; }
  public ITerrainRendererBiomeColorProvider BiomeColorProvider { get; }
  public IHighlightService<TPixel> HighlightService { get; }
  public ITerrainRendererBlockStyleProvider BlockStyleProvider { get; }
  public ITerrainRendererBiomeTintsProvider BiomeTintsProvider { get; }
  public IBlockImageProvider ModelRenderProvider { get; }
  public IWorldRegistry Registry { get; }
  public ISliceGeneratorBlockStateSettingsProvider SliceGeneratorBlockStateSettingsProvider { get; }
  public IRendererSettings RendererSettings { get; }
  public ISlicerSettings SlicerSettings { get; }
  public IBlockFilterSettings FilterSettings { get; }
  public IChunkProcessorService ChunkProcessorService { get; }
  public BlockTagAssociations BlockTagAssociations { get; }
  public BlockStateTagNameAssociations BlockStateTagNameAssociations { get; }
  public IBlockModelShadowMapSource BlockModelShadowMapSource { get; }
  public IHighlightSettings HighlightSettings { get; }
  public IWorldDimension WorldDimension { get; }

  public void Dispose()
  {
    _shadowCasterPool?.Dispose();
    // The service also disposes the shadow map source it was given, so callers should not keep
    // using it after Dispose.
    BlockModelShadowMapSource?.Dispose();
  }

  public async Task StartRenderAsync(IReadOnlyCollection<TerrainRenderRequest<TPixel>> renderRequests)
  {
    var chunkProcessorRequests = new List<IRef<IChunkProcessorRequest>>();
    // Shadowmap requests are keyed by IntPoint, so when render requests in one batch need the same
    // key they share one chunk processor request instead of creating duplicates.
    var shadowmapRequests = new Dictionary<IntPoint, IRef<IChunkProcessorRequest>>();

    foreach (var renderRequest in renderRequests)
    {
      using IRef<ShadowCaster>? shadowCaster = _shadowCasterPool != null && renderRequest.ZoomLevel <= 5 ?
        await _shadowCasterPool.GetShadowCasterAsync(renderRequest.ZoomLevel).ConfigureAwait(false)
        : null;

      var chunkProcessorRequest = RefCountable.Create<IChunkProcessorRequest>(new TerrainRendererChunkProcessorRequest<TPixel>(
        renderRequest,
        Registry.BlockRegistry,
        SliceGeneratorBlockStateSettingsProvider,
        _sliceGeneratorOptions,
        BlockStyleProvider,
        _renderOptions,
        ModelRenderProvider,
        BiomeTintsProvider,
        BiomeColorProvider,
        HighlightSettings,
        HighlightService,
        BlockTagAssociations,
        BlockStateTagNameAssociations,
        shadowCaster?.Clone(),
        _worldMetrics,
        _worldType,
        BlockModelShadowMapSource
      )).Value;

      // The cast is needed because CreateShadowmapRequests exists on the concrete request type,
      // not on IChunkProcessorRequest.
      var chunkProcessorRequestItem = (TerrainRendererChunkProcessorRequest<TPixel>)chunkProcessorRequest.Item;
      chunkProcessorRequestItem.CreateShadowmapRequests(shadowmapRequests);
      chunkProcessorRequests.Add(chunkProcessorRequest);
    }

    // Shadowmap requests go after all render requests in the enqueued list. Each distinct key
    // appears once.
    chunkProcessorRequests.AddRange(shadowmapRequests.Values);

    await ChunkProcessorService.EnqueueAsync(chunkProcessorRequests).ConfigureAwait(false);

    // These dispose calls release the references this method created, and they run only after
    // EnqueueAsync has completed. The lists are not used afterwards.
    foreach (var chunkProcessorRequest in chunkProcessorRequests)
    {
      chunkProcessorRequest.Dispose();
    }
  }

  /// <summary>
  /// The data source rect comes entirely from the highlight service.
  /// </summary>
  public BlockRect GetDataSourceRect(BlockRect renderBlockRect) => HighlightService.GetDataSourceRect(renderBlockRect);
}
