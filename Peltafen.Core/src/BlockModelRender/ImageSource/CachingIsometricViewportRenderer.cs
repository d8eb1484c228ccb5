/*
 * Renders an isometric terrain view into a pixel span by giving IsometricViewportRenderer a
 * per-block callback that turns world coordinates into BlockToRender values. Chunks come from an
 * AsyncChunkCache built over an AsyncRegionCache. PrepareChunkAsync is passed to the chunk cache
 * as its chunk preparation callback, and it makes the tag, tint, style, settings, model, quad,
 * image and optional shadow-map sources generate data for the chunk's block states and biomes.
 * During Render, GetBlockImage reads blocks through a window of up to 3×3×3 sections and adds
 * neighbor maps, a variant choice, water and lava surface states and biome tints. DisposeAsync
 * releases the held references and both caches.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Cache;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public class CachingIsometricViewportRenderer : IAsyncDisposable
{
    private readonly IRef<IIsometricBlockImageSource> _blockImageSource;
    /// <summary>
    /// Wraps _blockImageSource; GetBlockImage fetches block images only through this cached layer.
    /// </summary>
    private readonly IRef<CachingIsometricBlockImageSource> _cachingBlockImageSource;
    private readonly IRef<IIsometricBlockStateParamsProvider> _paramsProvider;
    private readonly IBlockRegistry _blockRegistry;
    private readonly IRef<IBlockModelSource> _blockModelSource;
    private readonly ITerrainRendererBiomeTintsProvider _biomeTintsProvider;
    private readonly ITerrainRendererBlockStyleProvider _styleProvider;
    private readonly IsometricRendererOptions _options;

    private readonly WorldMetrics _worldMetrics;

    private readonly ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockStateSettingsProvider;
    private readonly IsometricViewportRendererOptions _renderOptions;
    private readonly BlockTagAssociations _blockTagAssociations;
    private readonly BlockStateTagNameAssociations _blockStateTagNameAssociations;
    private readonly IRef<IBlockModelQuadSource> _blockModelQuadSource;
    /// <summary>
    /// Null when no shadow map source is given; PrepareChunkAsync then skips shadow map generation.
    /// </summary>
    private readonly IBlockModelShadowMapSource? _blockModelShadowMapSource;

    public CachingIsometricViewportRenderer(IsometricRenderParams renderParams,
        IRef<IBlockModelSource> blockModelSource,
        IRef<IIsometricBlockStateParamsProvider> paramsProvider,
        IRegionProvider<IWorldRegion> regionProvider,
        IBlockRegistry blockRegistry,
        ITerrainRendererBlockStyleProvider styleProvider,
        ITerrainRendererBiomeTintsProvider biomeTintsProvider,
        BlockTagAssociations blockTagAssociations,
        BlockStateTagNameAssociations blockStateTagNameAssociations,
        IRef<IBlockModelQuadSource> blockModelQuadSource,
        WorldMetrics worldMetrics,
        IsometricRendererOptions options,
        ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
        IBlockModelShadowMapSource? blockModelShadowMapSource,
        UnitVector3D? sunAngle)
    {
        _blockRegistry = blockRegistry;
        _biomeTintsProvider = biomeTintsProvider;
        _worldMetrics = worldMetrics;
        _styleProvider = styleProvider;
        RenderParams = renderParams;
        _options = options;
        // Cloned so this renderer holds its own reference, which DisposeAsync releases.
        _blockModelSource = blockModelSource.Clone();
        // The uncached parallel source draws from a separate clone of the quad source and receives
        // paramsProvider itself rather than a clone.
        _blockImageSource = RefCountable.Create<IIsometricBlockImageSource>(
            new ParallelBlockImageSource(
                RenderParams,
                blockModelQuadSource.Clone(),
                styleProvider,
                paramsProvider,
                _options.FlatShadingStyle)).Value;
        // This wrapper over the parallel source also takes the sun angle and the slice settings
        // provider.
        _cachingBlockImageSource = RefCountable.Create(
            new CachingIsometricBlockImageSource(
                _blockImageSource,
                sunAngle,
                sliceGeneratorBlockStateSettingsProvider)).Value;

        _paramsProvider = paramsProvider.Clone();
        _renderOptions = new IsometricViewportRendererOptions(_options);
        _sliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        _blockTagAssociations = blockTagAssociations;
        _blockStateTagNameAssociations = blockStateTagNameAssociations;
        _blockModelQuadSource = blockModelQuadSource;
        _blockModelShadowMapSource = blockModelShadowMapSource;
        RegionCache = new AsyncRegionCache(regionProvider);
        // The chunk cache reads regions through RegionCache and gets PrepareChunkAsync as the
        // callback in which per-chunk source data is generated.
        ChunkCache = new AsyncChunkCache(RegionCache, worldMetrics, PrepareChunkAsync);
    }


    /// <summary>
    /// Collects the chunk's distinct block states and biomes into pooled buffers and derives block
    /// indexes from the states. It then awaits each source's EnsureGenerated or EnsureAccessible in
    /// turn with those lists.
    /// </summary>
    private async Task PrepareChunkAsync(IWorldChunk chunk)
    {
        using var distinctBlockStates = new ArrayPoolBufferWriter<int>();
        using var distinctBiomes = new ArrayPoolBufferWriter<int>();
        using var distinctBlockIndexes = new ArrayPoolBufferWriter<int>();

        chunk.GetDistinctBlockStates(distinctBlockStates);
        chunk.GetDistinctBiomes(distinctBiomes);

        // Include sections where we might add a block state
        distinctBlockIndexes.Write(_blockRegistry.Water.Block.Index);
        distinctBlockIndexes.Write(_blockRegistry.Lava.Block.Index);
        // Water and lava states, and their topmost variants when the registry has them, are added
        // even if the chunk lacks them, because GetBlockImage can switch to a topmost state or
        // draw a waterlogged water overlay with these indexes.
        distinctBlockStates.Write(_blockRegistry.Water.Index);
        distinctBlockStates.Write(_blockRegistry.Lava.Index);
        if (_blockRegistry.WaterTopmost != null)
        {
            distinctBlockStates.Write(_blockRegistry.WaterTopmost.Index);
        }

        if (_blockRegistry.LavaTopmost != null)
        {
            distinctBlockStates.Write(_blockRegistry.LavaTopmost.Index);
        }

        // Runs over every state written so far, including the added water and lava states, so
        // their blocks' indexes are in the list too. An index can appear more than once, for
        // example the water block's index when the chunk contains water.
        for (var i = 0; i < distinctBlockStates.WrittenSpan.Length; i++)
        {
            var blockStateIndex = distinctBlockStates.WrittenSpan[i];
            distinctBlockIndexes.Write(_blockRegistry.GetBlockState(blockStateIndex).Block.Index);
        }

        await _blockTagAssociations.EnsureGenerated(distinctBlockIndexes.WrittenMemory).ConfigureAwait(false);
        await _blockStateTagNameAssociations.EnsureGenerated(distinctBlockStates.WrittenMemory).ConfigureAwait(false);

        await _biomeTintsProvider.EnsureGenerated(distinctBiomes.WrittenMemory).ConfigureAwait(false);
        await _styleProvider.EnsureAccessible(
                distinctBlockIndexes.WrittenMemory,
                distinctBlockStates.WrittenMemory,
                distinctBiomes.WrittenMemory)
            .ConfigureAwait(false);
        await _sliceGeneratorBlockStateSettingsProvider.EnsureGenerated(distinctBlockStates.WrittenMemory)
            .ConfigureAwait(false);
        await _blockModelSource.Item.EnsureGenerated(distinctBlockStates.WrittenMemory).ConfigureAwait(false);
        // Quads are generated before images; the caching image source draws through a
        // ParallelBlockImageSource built over a clone of this quad source.
        await _blockModelQuadSource.Item.EnsureGenerated(distinctBlockStates.WrittenMemory).ConfigureAwait(false);
        await _cachingBlockImageSource.Item.EnsureGenerated(distinctBlockStates.WrittenMemory).ConfigureAwait(false);

        if (_blockModelShadowMapSource != null)
        {
            await _blockModelShadowMapSource.EnsureGenerated(distinctBlockStates.WrittenMemory).ConfigureAwait(false);
        }
    }

    public AsyncChunkCache ChunkCache { get; }

    public AsyncRegionCache RegionCache { get; }

    public IsometricRenderParams RenderParams { get; }

    /// <summary>
    /// Returns the chunk points that IsometricViewportRenderer.GetSourceChunks computes for an
    /// image of this size, anchored at the given block position and limited to the Y range, using
    /// this renderer's RenderParams and WorldMetrics.
    /// </summary>
    public HashSet<ChunkPoint> GetSourceChunkPoints(int imageWidth, int imageHeight, double anchorBlockX,
        double anchorBlockY, double anchorBlockZ, int minY, int maxY)
    {
        return IsometricViewportRenderer.GetSourceChunks(
            imageWidth, imageHeight, anchorBlockX, anchorBlockY, anchorBlockZ, false, minY, maxY, RenderParams,
            _worldMetrics);
    }

    /// <summary>
    /// Renders terrain to <paramref name="destSpan"/>
    /// </summary>
    public void Render<TPixel>(Span<TPixel> destSpan, int width, int height,
        Memory<short>? hittestBuffer, Memory<float>? fineHitTestBuffer,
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
        // One section window per Render call. GetBlockImage reuses it for consecutive blocks and
        // refills it only when a block falls in another chunk or section.
        var sections = new SectionWithNeighbors(_worldMetrics);

        IsometricViewportRenderer.Render(destSpan, width, height, hittestBuffer, fineHitTestBuffer,
            (x, y, z) =>
            {
                // The renderer supplies (x, y, z) while GetBlockImage takes (x, z, y), so the
                // arguments are reordered here.
                return GetBlockImage(x, z, y, sections);
            },
            anchorBlockX,
            anchorBlockY,
            anchorBlockZ,
            hitTestAnchorX,
            hitTestAnchorY,
            hitTestAnchorZ,
            false,
            minY,
            maxY,
            cancellationToken,
            RenderParams,
            _renderOptions,
            shadowMap,
            shadowCaster);
    }


    /// <summary>
    /// Releases the references this renderer created or cloned, then awaits disposal of the chunk
    /// cache before the region cache it was built on.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _blockImageSource.Dispose();
        _cachingBlockImageSource.Dispose();
        _blockModelSource.Dispose();
        _paramsProvider.Dispose();
        await ChunkCache.DisposeAsync().ConfigureAwait(false);
        await RegionCache.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the BlockToRender for one world block. A default value means nothing is drawn at that
    /// position.
    /// </summary>
    private BlockToRender GetBlockImage(int x, int z, int y, SectionWithNeighbors sections)
    {
        var chunkPoint = new BlockPoint(x, z).ToChunkPoint(_worldMetrics);
        var sectionY = _worldMetrics.GetSection(y);
        if (sections.ChunkPoint != chunkPoint || sections.SectionY != sectionY)
        {
            GetSectionWithNeighbors(chunkPoint, sectionY, sections);
        }

        // Item2 is null when GetSectionWithNeighbors left the target section slot empty because it
        // has no palette or holds only air, so the whole block is skipped.
        if (sections.GetSection(chunkPoint, sectionY).Item2 == null)
        {
            return default;
        }

        var blockStateIndex = sections.GetBlockStateIndex(x, z, y);

        // NOTE: In theory, biome tints can always be pre-calculated based on the chunk,
        // because leaves and grass will always be the only tinted block within a chunk.
        // But, in practice, using smoothed biome tints for block states known to be 'grass' or 'foliage' will cause
        // problems in the hit-test backing buffer so we cannot do it.

        if (blockStateIndex == null || blockStateIndex == _blockRegistry.Air.Index)
        {
            return default;
        }

        // Settings may be null; every flag read from them then counts as false.
        var blockSettings = _sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(blockStateIndex.Value);
        if (blockSettings?.IsFiltered == true)
        {
            return default;
        }

        var blockState = _blockRegistry.GetBlockState(blockStateIndex.Value);
        // These flags come from the block's own state and stay the same even if water or lava is
        // switched to a topmost state below.
        var isWater = blockSettings?.IsWater ?? false;
        var isWaterlogged = blockSettings?.IsWaterlogged ?? false;
        var hasNoShadows = blockSettings?.IsIsoShadowless ?? false;
        var paramsProvider = _paramsProvider;
        var @params = paramsProvider.Item.Get(blockState.Index);

        var neighborMap = 0UL;
        var edgeNeighborMap = 0UL;
        // Ambient occlusion needs both the global option and the AmbientOcclusion flag of the
        // first model entry; a null params array turns it off.
        var useAmbientOcclusion = _options.UseAmbientOcclusion && (@params?[0].AmbientOcclusion ?? false);
        // Top edge light also needs ambient occlusion, a full-cube first model and a block that is
        // not water.
        var useTopEdgeLight = _options.UseTopEdgeLight && useAmbientOcclusion
                                                       && @params != null && @params[0].IsFullCube && !isWater;
        if (useAmbientOcclusion || useTopEdgeLight)
        {
            // Scans the 3×3×3 block neighborhood with the center included. Any neighbor that is
            // neither null nor air sets its bit in edgeNeighborMap; only full-cube neighbors that
            // are neither filtered nor water set their bit in neighborMap.
            for (var xOff = -1; xOff <= 1; xOff++)
            {
                for (var zOff = -1; zOff <= 1; zOff++)
                {
                    for (var yOff = -1; yOff <= 1; yOff++)
                    {
                        var index = sections.GetBlockStateIndex(x + xOff, z + zOff, y + yOff);

                        if (index == null || index == _blockRegistry.Air.Index)
                        {
                            continue;
                        }

                        if (useTopEdgeLight)
                        {
                            edgeNeighborMap = NeighborMap.Set(edgeNeighborMap, xOff, yOff, zOff);
                        }

                        if (!useAmbientOcclusion)
                        {
                            continue;
                        }

                        var settings = _sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(index.Value);
                        if (settings?.IsFiltered == true)
                        {
                            continue;
                        }

                        if (settings?.IsWater == true)
                        {
                            continue;
                        }

                        paramsProvider = _paramsProvider;
                        if (paramsProvider.Item.Get(index.Value)?[0].IsFullCube == true)
                        {
                            neighborMap = NeighborMap.Set(neighborMap, xOff, yOff, zOff);
                        }
                    }
                }
            }
        }

        // Water with null, air or cave air above it is drawn with the WaterTopmost state, for
        // example the top block of a lake, while water under other water keeps the plain state.
        if (blockStateIndex == _blockRegistry.Water.Index && _blockRegistry.WaterTopmost != null)
        {
            var waterNeighbor = sections.GetBlockStateIndex(x, z, y + 1);
            if (waterNeighbor == null || waterNeighbor == _blockRegistry.Air.Index ||
                waterNeighbor == _blockRegistry.CaveAir?.Index)
            {
                blockStateIndex = _blockRegistry.WaterTopmost.Index;
            }
        }

        // The same surface rule for lava.
        if (blockStateIndex == _blockRegistry.Lava.Index && _blockRegistry.LavaTopmost != null)
        {
            var lavaNeighbor = sections.GetBlockStateIndex(x, z, y + 1);
            if (lavaNeighbor == null || lavaNeighbor == _blockRegistry.Air.Index ||
                lavaNeighbor == _blockRegistry.CaveAir?.Index)
            {
                blockStateIndex = _blockRegistry.LavaTopmost.Index;
            }
        }

        // The last argument is false for blocks whose settings mark them IsIsoShadowless.
        var imageAndHitTest = _cachingBlockImageSource.Item.GetImageAndHitTest(
            blockStateIndex.Value,
            true,
            true,
            !hasNoShadows);

        // With no image, variantIndex is -1, but the null-conditional below stops before indexing,
        // so blockImage stays null.
        var variantIndex = !imageAndHitTest.HasValue
            ? -1
            : GetVariantIndex(x, z, y, imageAndHitTest.Value.Item.BlockImages.Length);

        var blockImage = imageAndHitTest?.Item.BlockImages[variantIndex];
        // The tint uses the index after the topmost substitution.
        var tint = GetTint(sections, x, z, y, blockStateIndex);

        var blockToRender = new BlockToRender
        {
            BlockImage = blockImage, NeighborMap = neighborMap, EdgeNeighborMap = edgeNeighborMap,
            UseAmbientOcclusion = useAmbientOcclusion, UseTopEdgeLight = useTopEdgeLight, Tint = tint,
            IsWater = isWater
        };

        // A waterlogged block carries a second image and tint for water, while its own image stays
        // in BlockImage.
        if (isWaterlogged)
        {
            // Render a still water block here
            var waterIndex = _blockRegistry.Water.Index;
            // Here the topmost water state is used only when the block above is exactly air; null
            // or cave air above keeps plain water, unlike the surface rule earlier in this method.
            if (_blockRegistry.WaterTopmost != null &&
                sections.GetBlockStateIndex(x, z, y + 1) == _blockRegistry.Air.Index)
            {
                waterIndex = _blockRegistry.WaterTopmost.Index;
            }

            var imageAndHitTestWater = _cachingBlockImageSource.Item.GetImageAndHitTest(
                waterIndex,
                true,
                true,
                true);
            // The overlay always takes the first image variant, whatever UseVariants says.
            blockToRender.WaterImage = imageAndHitTestWater?.Item.BlockImages[0];
            blockToRender.WaterTint = GetTint(sections, x, z, y, waterIndex);
        }

        return blockToRender;
    }

    /// <summary>
    /// Returns 0 when variants are off. Otherwise a JavaRandom seeded from the block position picks
    /// an index from count, so the same block gets the same variant in every render.
    /// </summary>
    private int GetVariantIndex(int x, int z, int y, int count)
    {
        if (!_options.UseVariants)
        {
            return 0;
        }

        var seed = GetRenderSeed(x, z, y);

        var rand = new JavaRandom(seed);
        return rand.NextInt(count);
    }

    private ulong GetRenderSeed(int x, int z, int y)
    {
        // Mixes the coordinates with fixed multipliers and drops the low 16 bits. Example: x = 0,
        // z = 0, y = 1 gives a seed of 1, then 1 * 1 * 42317861 + 1 * 11 = 42317872, and 42317872
        // >> 16 = 645.
        var seed = (ulong)(x * 3129871) ^ (ulong)z * 116129781 ^ (ulong)y;
        seed = seed * seed * 42317861 + seed * 11;
        return seed >> 16;
    }


    /// <summary>
    /// Fills chunk slot (xOff + 1) * 3 + zOff + 1 and section slot chunkSlot * 3 + yOff + 1 for the
    /// 3×3 chunks and three section layers around the target. The target itself lands in chunk slot
    /// 4 and section slot 13.
    /// </summary>
    private void GetSectionWithNeighbors(ChunkPoint chunkPoint, int sectionY, SectionWithNeighbors sn)
    {
        var sections = sn.Sections;
        var chunks = sn.Chunks;
        // Clearing first keeps entries from the previous window from staying behind when a chunk
        // or section is now missing.
        chunks.AsSpan().Fill(null);
        sections.AsSpan().Fill(null);
        for (var xOff = -1; xOff <= 1; xOff++)
        {
            for (var zOff = -1; zOff <= 1; zOff++)
            {
                var chunk = ChunkCache.GetItem(new ChunkPoint(chunkPoint.X + xOff, chunkPoint.Z + zOff));
                if (chunk == null)
                {
                    continue;
                }

                chunks[(xOff + 1) * 3 + zOff + 1] = chunk;
                for (var yOff = -1; yOff <= 1; yOff++)
                {
                    var section = chunk.GetSection(sectionY + yOff);

                    // Sections without a block palette, or whose palette holds only air, stay
                    // null, and GetBlockImage treats them as empty.
                    if (section is not { HasBlockPalette: true })
                    {
                        continue;
                    }

                    if (section.GetBlockPalette().Length == 1 &&
                        section.GetBlockPalette()[0] == _blockRegistry.Air.Index)
                    {
                        continue;
                    }

                    sections[((xOff + 1) * 3 + zOff + 1) * 3 + yOff + 1] = section;
                }
            }
        }

        sn.Update(chunkPoint, sectionY, chunks, sections);
    }

    /// <summary>
    /// With 32 blocks per chunk, foliage, grass and water styles take the block's biome tints, or
    /// the defaults when it has no biome, and other styles use the column tint from
    /// sections.GetTint. Otherwise a block with no biome, no style or TextureTint.None gets 0, and
    /// a tinted block is smoothed when either radius is positive or else resolved from its own
    /// biome.
    /// </summary>
    private uint GetTint(SectionWithNeighbors sections, int x, int z, int y,
        [DisallowNull] int? blockStateIndex)
    {
        if (_worldMetrics.BlocksPerChunk == 32)
        {
            var biomeIndex = sections.GetBiomeIndex(x, z, y);
            var style = _styleProvider.GetOvergroundStyle(blockStateIndex!.Value, biomeIndex);
            if (style.TextureTint is TextureTint.Foliage or TextureTint.Grass or TextureTint.Water)
            {
                var biomeTints = !biomeIndex.HasValue
                    ? _biomeTintsProvider.DefaultBiomeTints
                    : _biomeTintsProvider.GetBiomeTints(biomeIndex.Value);
                return ResolveTint(style.TextureTint, biomeTints);
            }

            return sections.GetTint(x, z);
        }

        var tintBiomeIndex = sections.GetBiomeIndex(x, z, y);
        if (tintBiomeIndex == null)
        {
            return 0;
        }

        var tintStyle = _styleProvider.GetOvergroundStyle(blockStateIndex!.Value, tintBiomeIndex);
        if (tintStyle == null)
        {
            return 0;
        }

        if (tintStyle.TextureTint == TextureTint.None)
        {
            return 0;
        }

        if (_options.HorizontalTintSmoothingRadius > 0 || _options.VerticalTintSmoothingRadius > 0)
        {
            return GetInterpolatedTint(tintStyle.TextureTint, sections, x, z, y);
        }

        var tints = tintBiomeIndex == null
            ? _biomeTintsProvider.DefaultBiomeTints
            : _biomeTintsProvider.GetBiomeTints(tintBiomeIndex.Value);

        return ResolveTint(tintStyle.TextureTint, tints);
    }

    /// <summary>
    /// Averages the resolved tint over x and z offsets within the horizontal radius and y offsets
    /// within the vertical radius, skipping positions without a biome. Example: a horizontal radius
    /// of 1 and a vertical radius of 0 give 9 samples; if 6 have red 100 and 3 have red 70, red is
    /// 810 / 9 = 90.
    /// </summary>
    private uint GetInterpolatedTint(TextureTint tintKind, SectionWithNeighbors sections, int x, int z, int y)
    {
        var xyRadius = _options.HorizontalTintSmoothingRadius;
        var zRadius = _options.VerticalTintSmoothingRadius;

        var r = 0.0;
        var g = 0.0;
        var b = 0.0;

        var count = 0;
        var lastBiomeIndex = -1;
        var lastTints = default(Rgba32);
        for (var xOff = -xyRadius; xOff <= xyRadius; xOff++)
        {
            for (var yOff = -xyRadius; yOff <= xyRadius; yOff++)
            {
                for (var zOff = -zRadius; zOff <= zRadius; zOff++)
                {
                    var biomeIndex = sections.GetBiomeIndex(x + xOff, z + yOff, y + zOff);
                    if (biomeIndex != null)
                    {
                        // The tint is resolved again only when the biome differs from the previous
                        // sample, so runs of one biome reuse lastTints.
                        if (lastBiomeIndex != biomeIndex)
                        {
                            var biomeTints = _biomeTintsProvider.GetBiomeTints(biomeIndex.Value);
                            lastTints = new Rgba32(ResolveTint(tintKind, biomeTints));
                            lastBiomeIndex = biomeIndex.Value;
                        }

                        r += lastTints.R;
                        g += lastTints.G;
                        b += lastTints.B;
                        count++;
                    }
                }
            }
        }

        // Channel averages are truncated to bytes, and the three-channel Rgba32 constructor sets
        // alpha to 255.
        var interpolatedTints = new Rgba32((byte)(r / count), (byte)(g / count), (byte)(b / count));
        return interpolatedTints.PackedValue;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private uint ResolveTint(TextureTint tintKind, TerrainRendererBiomeTints biomeTints)
    {
        switch (tintKind)
        {
            case TextureTint.Water:
                return (uint?)(biomeTints.Water ?? _biomeTintsProvider.DefaultBiomeTints.Water)?.PackedValue ?? 0;
            case TextureTint.Foliage:
                return (uint?)(biomeTints.Foliage ?? _biomeTintsProvider.DefaultBiomeTints.Foliage)?.PackedValue ?? 0;
            case TextureTint.Grass:
                return (uint?)(biomeTints.Grass ?? _biomeTintsProvider.DefaultBiomeTints.Grass)?.PackedValue ?? 0;
            default:
                return 0;
        }
    }
}
