/*
 * Renders isometric or top-down frames from world data that is loaded asynchronously ahead of time
 * and then read synchronously while drawing. The constructor wraps the region provider in an
 * AsyncRegionCache and builds an AsyncChunkCache on top of it. PrepareChunkAsync is passed to the
 * chunk cache as the callback that fills the style, tag, tint and settings providers for a chunk's
 * contents. Render gives IsometricViewportRenderer a per-block callback, GetBlockImage, which
 * reads a 3×3×3 neighbourhood of sections from the chunk cache and picks the block's style,
 * variant, tint and lighting neighbour masks. GetSourceChunkPoints lets callers find the chunks a
 * viewport will touch, so they can be fetched before rendering.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Cache;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Shadows;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Isometric;

/// <summary>
/// Renders an isometric or top-down viewport, fetching chunk data on demand through a region and chunk cache.
/// </summary>
public class CachingIsometricViewportRenderer : IAsyncDisposable
{
    private readonly IBlockRegistry _blockRegistry;
    private readonly ITerrainRendererBiomeTintsProvider _biomeTintsProvider;
    private readonly ITerrainRendererBlockStyleProvider _styleProvider;

    private readonly IsometricRendererOptions _options;
    private readonly WorldMetrics _worldMetrics;
    private readonly ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockStateSettingsProvider;
    private readonly IsometricViewportRendererOptions _renderOptions;
    private readonly BlockTagAssociations _blockTagAssociations;
    private readonly BlockStateTagNameAssociations _blockStateTagNameAssociations;
    /// <summary>
    /// A clone of the caller's context reference, owned by this renderer; DisposeAsync disposes
    /// this clone, not the reference that was passed in.
    /// </summary>
    private readonly IRef<IIsometricContext> _isoContext;

    public CachingIsometricViewportRenderer(
        IsometricRenderParams renderParams,
        IRef<IIsometricContext> isoContext,
        IRegionProvider<IWorldRegion> regionProvider,
        IBlockRegistry blockRegistry,
        ITerrainRendererBlockStyleProvider styleProvider,
        ITerrainRendererBiomeTintsProvider biomeTintsProvider,
        BlockTagAssociations blockTagAssociations,
        BlockStateTagNameAssociations blockStateTagNameAssociations,
        WorldMetrics worldMetrics,
        IsometricRendererOptions options,
        ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider
        )
    {
        _blockRegistry = blockRegistry;
        _biomeTintsProvider = biomeTintsProvider;
        _worldMetrics = worldMetrics;
        _styleProvider = styleProvider;
        RenderParams = renderParams;
        _options = options;
        _isoContext = isoContext.Clone();
        // Per-viewport options derived once from the renderer options and reused for every Render
        // call.
        _renderOptions = new IsometricViewportRendererOptions(_options);
        _sliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        _blockTagAssociations = blockTagAssociations;
        _blockStateTagNameAssociations = blockStateTagNameAssociations;

        // The chunk cache reads through the region cache and runs PrepareChunkAsync for chunks it
        // loads, so both caches share the lifetime of this renderer.
        RegionCache = new AsyncRegionCache(regionProvider);
        ChunkCache = new AsyncChunkCache(RegionCache, worldMetrics, PrepareChunkAsync);
    }

    /// <summary>
    /// The chunk cache used to fetch chunk data.
    /// </summary>
    public AsyncChunkCache ChunkCache { get; }

    /// <summary>
    /// The region cache for direct region data access.
    /// </summary>
    public AsyncRegionCache RegionCache { get; }

    /// <summary>
    /// The render params used for rendering.
    /// </summary>
    public IsometricRenderParams RenderParams { get; }

    /// <summary>
    /// Returns the chunk points required to render a viewport of the given dimensions and anchor block.
    /// </summary>
    public IReadOnlyCollection<ChunkPoint> GetSourceChunkPoints(
        int imageWidth,
        int imageHeight,
        double anchorBlockX,
        double anchorBlockY,
        double anchorBlockZ,
        int minY,
        int maxY)
    {
        // Created with ClearMode.Never and returned to the caller as is.
        var sourceChunks = new Collections.Pooled.PooledSet<ChunkPoint>(Collections.Pooled.ClearMode.Never);

        // Surrounding chunks are left out, so the set holds only chunks that project into the
        // image for the given anchor and Y range.
        IsometricViewportRenderer.GetSourceChunks(
            sourceChunks,
            imageWidth,
            imageHeight,
            anchorBlockX,
            anchorBlockY,
            anchorBlockZ,
            includeSurroundingChunks: false,
            minY,
            maxY,
            RenderParams,
            _worldMetrics);

        return sourceChunks;
    }

    /// <summary>
    /// Renders a single frame synchronously, fetching block data from the chunk cache.
    /// </summary>
    public void Render<TPixel>(
        Span<TPixel> destSpan,
        int width,
        int height,
        Span<short> hittestBuffer,
        Span<float> fineHitTestBuffer,
        double anchorBlockX,
        double anchorBlockY,
        double anchorBlockZ,
        int hitTestAnchorX,
        int hitTestAnchorY,
        int hitTestAnchorZ,
        int minY,
        int maxY,
        IShadowMap? shadowMap,
        DirectShadowCaster? shadowCaster,
        CancellationToken cancellationToken)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        // Holds the currently loaded section neighbourhood; a new one per call means no cached
        // sections carry over between frames.
        var sections = new SectionWithNeighbors(_worldMetrics);

        // The viewport renderer calls back with (x, y, z), and the lambda reorders them to
        // GetBlockImage's (x, z, y) order. Screen alignment is off for this renderer.
        IsometricViewportRenderer.Render(
            destSpan,
            width,
            height,
            hittestBuffer,
            fineHitTestBuffer,
            (x, y, z) => GetBlockImage(x, z, y, sections),
            anchorBlockX,
            anchorBlockY,
            anchorBlockZ,
            hitTestAnchorX,
            hitTestAnchorY,
            hitTestAnchorZ,
            useScreenAlignment: false,
            minY,
            maxY,
            cancellationToken,
            RenderParams,
            _renderOptions,
            shadowMap,
            shadowCaster);
    }

    public async ValueTask DisposeAsync()
    {
        // The chunk cache was built on the region cache, so it is disposed first, before the
        // region cache it reads from.
        await ChunkCache.DisposeAsync().ConfigureAwait(false);
        await RegionCache.DisposeAsync().ConfigureAwait(false);
        _isoContext.Dispose();
    }

    /// <summary>
    /// Resolves everything needed to draw one block, or returns a default value for a missing
    /// section, a missing index, air or a filtered state. Calls for blocks in the same chunk and
    /// section reuse the loaded neighbourhood, so only a change of chunk or section triggers
    /// GetSectionWithNeighbors.
    /// </summary>
    private BlockToRender GetBlockImage(int x, int z, int y, SectionWithNeighbors sections)
    {
        var chunkPoint = new BlockPoint(x, z).ToChunkPoint(_worldMetrics);
        var sectionY = _worldMetrics.GetSection(y);

        if (sections.ChunkPoint != chunkPoint || sections.SectionY != sectionY)
            GetSectionWithNeighbors(chunkPoint, sectionY, sections);

        // GetSectionWithNeighbors leaves a section null when it is missing, has no palette or
        // holds only air, so the whole centre section is skipped here.
        if ((sections.GetSection(chunkPoint, sectionY).Section) == null)
            return default;

        var blockStateIndex = sections.GetBlockStateIndex(x, z, y);
        if (blockStateIndex == null ||
            blockStateIndex == _blockRegistry.Air.Index)
            return default;

        var sliceBlockStateSettings = _sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(blockStateIndex.Value);
        if (sliceBlockStateSettings?.IsFiltered == true)
            return default;

        // Filter, water and waterlogged flags and the lighting styles come from the stored index,
        // before any topmost substitution further down.
        var blockState = _blockRegistry.GetBlockState(blockStateIndex.Value);
        var isWater = sliceBlockStateSettings?.IsWater ?? false;
        var isWaterlogged = sliceBlockStateSettings?.IsWaterlogged ?? false;

        var styles = _isoContext.Item.ParamsProvider.GetItem(blockState.Index);

        ulong neighborMap = 0;
        ulong edgeNeighborMap = 0;

        // Lighting needs both the global option and the first style entry of this state; top-edge
        // light also requires ambient occlusion, a full cube and a non-water block.
        var useAmbientOcclusion = _options.UseAmbientOcclusion && (styles?[0].AmbientOcclusion ?? false);
        var useTopEdgeLight = _options.UseTopEdgeLight && useAmbientOcclusion
                              && styles != null && styles[0].IsFullCube && !isWater;

        if (useAmbientOcclusion || useTopEdgeLight)
        {
            // Visits all 27 offsets, including (0,0,0) for the block itself. Any non-air neighbour
            // sets a bit in the edge map. Only full-cube neighbours that are neither filtered nor
            // water set a bit in the ambient occlusion map.
            for (var ox = -1; ox <= 1; ox++)
            for (var oz = -1; oz <= 1; oz++)
            for (var oy = -1; oy <= 1; oy++)
            {
                var neighborBlockIndex = sections.GetBlockStateIndex(x + ox, z + oz, y + oy);
                if (neighborBlockIndex == null ||
                    neighborBlockIndex == _blockRegistry.Air.Index)
                    continue;

                if (useTopEdgeLight)
                    edgeNeighborMap = NeighborMap.Set(edgeNeighborMap, ox, oy, oz);

                if (!useAmbientOcclusion)
                    continue;

                var neighborSliceBlockStateSettings = _sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(neighborBlockIndex.Value);
                if (neighborSliceBlockStateSettings?.IsFiltered == true)
                    continue;
                if (neighborSliceBlockStateSettings?.IsWater == true)
                    continue;

                var neighborStyles = _isoContext.Item.ParamsProvider.GetItem(neighborBlockIndex.Value);
                if (neighborStyles?[0].IsFullCube ?? false)
                    neighborMap = NeighborMap.Set(neighborMap, ox, oy, oz);
            }
        }

        // Water with nothing, air or cave air directly above is drawn with the topmost water
        // state, if the registry defines one. Example: water at y=62 with air at y=63 uses
        // WaterTopmost, while water under water keeps the plain state.
        if (blockStateIndex.Value == _blockRegistry.Water.Index
            && _blockRegistry.WaterTopmost != null
            && sections.GetBlockStateIndex(x, z, y + 1) is var topWaterIndex
            && (topWaterIndex == null
                || topWaterIndex == _blockRegistry.Air.Index
                || topWaterIndex == _blockRegistry.CaveAir?.Index))
        {
            blockStateIndex = _blockRegistry.WaterTopmost.Index;
        }

        // Same substitution as for water, applied to lava and LavaTopmost.
        if (blockStateIndex.Value == _blockRegistry.Lava.Index
            && _blockRegistry.LavaTopmost != null
            && sections.GetBlockStateIndex(x, z, y + 1) is var topLavaIndex
            && (topLavaIndex == null
                || topLavaIndex == _blockRegistry.Air.Index
                || topLavaIndex == _blockRegistry.CaveAir?.Index))
        {
            blockStateIndex = _blockRegistry.LavaTopmost.Index;
        }

        // Image lookup uses the possibly substituted index, so a surface block can get a different
        // image than the state stored in the section.
        var blockStateStyles = _isoContext.Item.CombinedProvider.GetItem(blockStateIndex.Value);
        // -1 is used only when there are no styles, and then the null-conditional index below is
        // never evaluated.
        var variantIndex = blockStateStyles == null ? -1 : GetVariantIndex(x, z, y, blockStateStyles.Length);
        var blockImage = blockStateStyles?[variantIndex];

        var tint = GetTint(sections, x, z, y, blockStateIndex);

        var result = new BlockToRender()
        {
            BlockImage = blockImage,
            NeighborMap = neighborMap,
            EdgeNeighborMap = edgeNeighborMap,
            UseAmbientOcclusion = useAmbientOcclusion,
            UseTopEdgeLight = useTopEdgeLight,
            Tint = tint,
            IsWater = isWater,
        };

        // Waterlogged blocks get a second layer: the first water image and its own tint. It
        // switches to topmost water only when the block above is exactly air.
        if (isWaterlogged)
        {
            var waterIndex = _blockRegistry.Water.Index;

            if (_blockRegistry.WaterTopmost != null)
            {
                var waterTopmostIndex = sections.GetBlockStateIndex(x, z, y + 1);
                if (waterTopmostIndex == _blockRegistry.Air.Index)
                    waterIndex = _blockRegistry.WaterTopmost.Index;
            }

            result.WaterImage = _isoContext.Item.CombinedProvider.GetItem(waterIndex)?[0];
            result.WaterTint = GetTint(sections, x, z, y, waterIndex);
        }

        return result;
    }

    /// <summary>
    /// Averages the biome colour for one tint kind over a box of (2h+1)×(2h+1)×(2v+1) cells,
    /// skipping cells without a biome. Example: h=1, v=0 gives 9 cells; with 6 cells of red 100 and
    /// 3 of red 40, totalR=720 and the result's red is 720/9=80. The byte casts truncate fractions.
    /// </summary>
    private uint GetInterpolatedTint(TextureTint tintKind, SectionWithNeighbors sections, int x, int z, int y)
    {
        var hr = _options.HorizontalTintSmoothingRadius;
        var vr = _options.VerticalTintSmoothingRadius;

        double totalR = 0, totalG = 0, totalB = 0;
        var count = 0;

        // Cache the last looked-up biome index and its resolved colour to avoid
        // repeated provider look-ups for neighbouring cells of the same biome.
        var cachedBiomeIndex = -1;
        var cachedTint = new Rgba32();

        for (var ox = -hr; ox <= hr; ox++)
        for (var oz = -hr; oz <= hr; oz++)
        for (var oy = -vr; oy <= vr; oy++)
        {
            var biomeIndex = sections.GetBiomeIndex(x + ox, z + oz, y + oy);
            if (biomeIndex == null)
                continue;

            // The cache only saves a look-up when consecutive cells share a biome; the innermost
            // loop steps through Y, where neighbours often do.
            if (cachedBiomeIndex != biomeIndex.Value)
            {
                var biomeTints = _biomeTintsProvider.GetBiomeTints(biomeIndex.Value);
                cachedTint = new Rgba32(ResolveTint(tintKind, biomeTints));
                cachedBiomeIndex = biomeIndex.Value;
            }

            totalR += cachedTint.R;
            totalG += cachedTint.G;
            totalB += cachedTint.B;
            count++;
        }

        // The three-channel Rgba32 constructor leaves alpha fully opaque, so only the colour is
        // averaged.
        var result = new Rgba32((byte) (totalR / count), (byte) (totalG / count), (byte) (totalB / count));

        return result.PackedValue;
    }

    /// <summary>
    /// Mixes the block coordinates into a seed that depends only on position, so a block gets the
    /// same variant in every frame. The first product is computed as int before conversion, and the
    /// ulong arithmetic wraps on overflow. The shift drops the low 16 bits.
    /// </summary>
    private ulong GetRenderSeed(int x, int z, int y)
    {
        var seed = (ulong) (x * 3129871) ^ (ulong) z * 116129781ul ^ (ulong) y;
        seed = seed * seed * 42317861ul + seed * 11;
        return seed >> 16;
    }

    /// <summary>
    /// Loads the 3×3 chunks around chunkPoint and, for each, the sections at sectionY-1, sectionY
    /// and sectionY+1, into flat arrays. Example: chunk offset x=-1, z=1 goes to chunk slot
    /// (0*3+2)=2, and its section at y offset 0 goes to section slot 2*3+1=7.
    /// </summary>
    private void GetSectionWithNeighbors(ChunkPoint chunkPoint, int sectionY, SectionWithNeighbors sn)
    {
        var sectionArray = sn.Sections;
        var chunkArray = sn.Chunks;

        // Both arrays are cleared first, so slots that are not filled below are null instead of
        // holding sections from the previously loaded neighbourhood.
        chunkArray.AsSpan().Fill(null);
        sectionArray.AsSpan().Fill(null);

        // Get surrounding chunks
        for (var x = -1; x <= 1; x++)
        for (var z = -1; z <= 1; z++)
        {
            // The chunk cache is read synchronously here; chunks it does not return leave their
            // slots null.
            var chunk = ChunkCache.GetItem(new ChunkPoint(chunkPoint.X + x, chunkPoint.Z + z));
            if (chunk == null)
                continue;

            chunkArray[(x + 1) * 3 + z + 1] = chunk;

            for (var y = -1; y <= 1; y++)
            {
                var section = chunk.GetSection(sectionY + y);

                if (section == null ||
                    !section.HasBlockPalette)
                    continue;

                var blockPalette = section.GetBlockPalette();

                // A single-entry palette of air means the section is all air, so it is stored as
                // null like a missing section.
                if (blockPalette.Length == 1 &&
                    blockPalette[0] == _blockRegistry.Air.Index)
                    continue;

                sectionArray[((x + 1) * 3 + z + 1) * 3 + y + 1] = section;
            }
        }

        // Records the new centre chunk and section in sn; GetBlockImage compares against these to
        // decide whether to reload.
        sn.Update(chunkPoint, sectionY, chunkArray, sectionArray);
    }

    /// <summary>
    /// Returns the tint of the top surface of the block specified.
    /// </summary>
    private uint GetTint(SectionWithNeighbors sections, int x, int z, int y, int? blockStateIndex)
    {
        // Chunks of 32 blocks take a separate path. Grass, foliage and water styles resolve from
        // the block's biome, falling back to default tints when there is no biome. Other styles
        // use the column tint held by the sections.
        if (_worldMetrics.BlocksPerChunk == 32)
        {
            var biomeIndex = sections.GetBiomeIndex(x, z, y);
            var style = _styleProvider.GetOvergroundStyle(blockStateIndex.Value, biomeIndex);

            if (style.TextureTint is TextureTint.Grass or TextureTint.Foliage or TextureTint.Water)
            {
                var biomeTints = biomeIndex == null ? _biomeTintsProvider.DefaultBiomeTints : _biomeTintsProvider.GetBiomeTints(biomeIndex.Value);

                return ResolveTint(style.TextureTint, biomeTints);
            }

            return sections.GetTint(x, z);
        }

        // For other chunk sizes there is no default fallback: a missing biome, a missing style or
        // a TextureTint of None gives 0.
        var biomeIndex1 = sections.GetBiomeIndex(x, z, y);

        if (biomeIndex1 == null)
            return 0;

        var style1 = _styleProvider.GetOvergroundStyle(blockStateIndex.Value, biomeIndex1.Value);

        if (style1 == null)
            return 0;

        if (style1.TextureTint == TextureTint.None)
            return 0;

        // A radius above zero on either axis switches to the neighbourhood average; both at zero
        // use the block's own biome.
        if ((_options.HorizontalTintSmoothingRadius > 0) || (_options.VerticalTintSmoothingRadius > 0))
        {
            return GetInterpolatedTint(style1.TextureTint, sections, x, z, y);
        }

        var biomeTints1 = biomeIndex1 == null ? _biomeTintsProvider.DefaultBiomeTints : _biomeTintsProvider.GetBiomeTints(biomeIndex1.Value);

        return ResolveTint(style1.TextureTint, biomeTints1);
    }

    /// <summary>
    /// With variants off every block uses image 0; otherwise the position-based seed feeds
    /// JavaRandom, so the choice among count images repeats for the same coordinates.
    /// </summary>
    private int GetVariantIndex(int x, int z, int y, int count)
    {
        if (!_options.UseVariants)
            return 0;

        var renderSeed = GetRenderSeed(x, z, y);
        var random = new JavaRandom(renderSeed);
        return random.NextInt(count);
    }

    /// <summary>
    /// All queries used to render the viewport are synchronous, so all data must be fetched in advance
    /// using async methods while there is time before the viewport is requested.
    /// </summary>
    private async Task PrepareChunkAsync(IWorldChunk chunk)
    {
        // Three pooled buffers, each starting with room for 256 ints, returned to the pool when
        // the method exits.
        using var distinctBlockStates = new ArrayPoolBufferWriter<int>(256);
        using var distinctBiomes = new ArrayPoolBufferWriter<int>(256);
        using var distinctBlocks = new ArrayPoolBufferWriter<int>(256);

        chunk.GetDistinctBlockStates(distinctBlockStates);
        chunk.GetDistinctBiomes(distinctBiomes);

        // Always include water and lava, and their topmost variants when present.
        distinctBlocks.Write(_blockRegistry.Water.Block.Index);
        distinctBlocks.Write(_blockRegistry.Lava.Block.Index);
        distinctBlockStates.Write(_blockRegistry.Water.Index);
        distinctBlockStates.Write(_blockRegistry.Lava.Index);

        if (_blockRegistry.WaterTopmost != null)
            distinctBlockStates.Write(_blockRegistry.WaterTopmost.Index);

        if (_blockRegistry.LavaTopmost != null)
            distinctBlockStates.Write(_blockRegistry.LavaTopmost.Index);

        // Adds the block of every collected state, including the water and lava states just added,
        // so the block list can repeat indices.
        for (var i = 0; i < distinctBlockStates.WrittenSpan.Length; i++)
        {
            var blockState = distinctBlockStates.WrittenSpan[i];

            distinctBlocks.Write(_blockRegistry.GetBlockState(blockState).Block.Index);
        }

        // The providers are prepared one after another for the chunk's blocks, states and biomes,
        // so the synchronous look-ups in GetBlockImage and GetTint can be made once the chunk is
        // rendered.
        await _blockTagAssociations.EnsureGenerated(distinctBlocks.WrittenMemory)
            .ConfigureAwait(false);
        await _blockStateTagNameAssociations.EnsureGenerated(distinctBlockStates.WrittenMemory)
            .ConfigureAwait(false);
        await _biomeTintsProvider.EnsureGenerated(distinctBiomes.WrittenMemory)
            .ConfigureAwait(false);
        await _styleProvider.EnsureAccessible(distinctBlocks.WrittenMemory, distinctBlockStates.WrittenMemory, distinctBiomes.WrittenMemory)
            .ConfigureAwait(false);

        await _sliceGeneratorBlockStateSettingsProvider.EnsureGenerated(distinctBlockStates.WrittenMemory)
            .ConfigureAwait(false);

        await _isoContext.Item.EnsureGeneratedAsync(distinctBlockStates.WrittenMemory)
            .ConfigureAwait(false);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private uint ResolveTint(TextureTint tintKind, TerrainRendererBiomeTints biomeTints)
    {
        // Picks the biome's colour for the tint kind and falls back to the provider's default
        // biome tints. Kinds other than water, foliage and grass, or a missing default, give 0.
        return (tintKind switch
        {
            TextureTint.Water => biomeTints.Water ?? _biomeTintsProvider.DefaultBiomeTints.Water,
            TextureTint.Foliage => biomeTints.Foliage ?? _biomeTintsProvider.DefaultBiomeTints.Foliage,
            TextureTint.Grass => biomeTints.Grass ?? _biomeTintsProvider.DefaultBiomeTints.Grass,
            _ => null
        })?.PackedValue ?? 0;
    }
}
