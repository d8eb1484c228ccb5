/*
 * Renders single blocks of a world viewport as isometric images. The constructor chains a parallel
 * block image source into a caching image source, then builds a parameters provider and a
 * ChunkCache that shares that caching source. GetSourceChunkPoints hands image size, anchor and
 * height range to IsometricViewportRenderer to find the chunks a view needs. GetBlockImage maps a
 * world position to a chunk section and block state, skips blocks with nothing to draw, builds an
 * ambient-occlusion neighbor mask, gets a biome tint through GetTint, and returns the cached image
 * with its hit test.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Serilog;
using Peltafen.Common;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Textures;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.BlockModelRender.ImageSource
{
    public partial class CachingIsometricViewportBlockRenderer : IAsyncDisposable
    {
        /// <summary>
        /// Uncached image source; it is only reached through the caching wrapper below and its own
        /// holders.
        /// </summary>
        private readonly IRef<IIsometricBlockImageSource> _blockImageSource;
        private readonly IRef<CachingIsometricBlockImageSource> _cachingBlockImageSource;
        private readonly IRef<IsometricBlockStateParamsProvider> _paramsProvider;
        private readonly IBlockRegistry _blockRegistry;
        private readonly IRef<IBlockModelSource> _blockModelSource;
        private readonly ITerrainRendererBiomeTintsProvider _biomeTintsProvider;
        private readonly ITerrainRendererBlockStyleProvider _styleProvider;
        /// <summary>
        /// Built with the same caching image source this renderer reads from, so both draw on one
        /// image cache.
        /// </summary>
        private readonly ChunkCache _chunkCache;
        private readonly bool _useAmbientOcclusion;
        private WorldMetrics _worldMetrics;
        private ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockStateSettingsProvider;

        public CachingIsometricViewportBlockRenderer(
            IsometricRenderParams renderParams,
            IRef<IBlockModelSource> blockModelSource,
            IRef<ITextureSource> textureSource,
            IRegionProvider<IWorldRegion> regionProvider,
            IBlockRegistry blockRegistry,
            ITerrainRendererBlockStyleProvider styleProvider,
            ITerrainRendererBiomeTintsProvider biomeTintsProvider,
            BlockTagAssociations blockTagAssociations,
            BlockStateTagNameAssociations blockStateTagNameAssociations,
            IRef<IBlockModelQuadSource> blockModelQuadSource,
            WorldMetrics worldMetrics,
            bool useAmbientOcclusion,
            ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider
        )
        {
            _blockRegistry = blockRegistry;
            _biomeTintsProvider = biomeTintsProvider;
            _worldMetrics = worldMetrics;
            _styleProvider = styleProvider;
            RenderParams = renderParams;
            // Stores a clone of the caller's reference rather than the caller's handle itself.
            _blockModelSource = blockModelSource.Clone();
            // Order matters: this source must exist before the caching wrapper is built from it,
            // and that wrapper must exist before the ChunkCache is built.
            _blockImageSource = RefCountable
                .Create<IIsometricBlockImageSource>(new ParallelBlockImageSource(
                        RenderParams,
                        blockModelQuadSource.Clone()
                    )
                )
                .Value;
            _cachingBlockImageSource = RefCountable
                .Create(new CachingIsometricBlockImageSource(_blockImageSource))
                .Value;
            // Given the caller's blockModelSource, not the clone held in _blockModelSource.
            _paramsProvider = RefCountable
                .Create(new IsometricBlockStateParamsProvider(blockModelSource))
                .Value;
            _useAmbientOcclusion = useAmbientOcclusion;
            _sliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
            _chunkCache =
                new ChunkCache(
                    regionProvider,
                    blockRegistry,
                    blockTagAssociations,
                    blockStateTagNameAssociations,
                    biomeTintsProvider,
                    styleProvider,
                    blockModelSource,
                    worldMetrics,
                    sliceGeneratorBlockStateSettingsProvider,
                    _cachingBlockImageSource,
                    blockModelQuadSource
                );
        }

        public ChunkCache ChunkCache => _chunkCache;

        public IsometricRenderParams RenderParams { get; }

        public HashSet<ChunkPoint> GetSourceChunkPoints(
            int imageWidth,
            int imageHeight,
            double anchorBlockX,
            double anchorBlockY,
            double anchorBlockZ,
            int minY,
            int maxY)
        {
            // Returns the set of chunk points, computed with this renderer's render parameters and
            // world metrics.
            return IsometricViewportRenderer.GetSourceChunks(
                imageWidth,
                imageHeight,
                anchorBlockX,
                anchorBlockY,
                anchorBlockZ,
                false,
                minY,
                maxY,
                RenderParams,
                _worldMetrics
            );
        }

        /// <summary>
        /// Arguments run x, z, y. The chunks dictionary must hold a key for the block's chunk, or
        /// the indexer throws KeyNotFoundException. A tuple of null image, mask 0 and tint 0 means
        /// there is nothing to draw.
        /// </summary>
        private (IRef<BlockImageWithHitTest>? img, int neighbors, uint tint) GetBlockImage(
            int x,
            int z,
            int y,
            Dictionary<ChunkPoint, IRef<IWorldChunk>?> chunks
        )
        {
            var chunkPoint = new BlockPoint(x, z).ToChunkPoint(_worldMetrics);
            // A key with a null value, such as an absent chunk, yields an empty result rather than
            // an error.
            var chunk = chunks[chunkPoint];
            if (chunk is null)
            {
                return (null, 0, 0);
            }

            var sectionIndex = _worldMetrics.GetSection(y);
            var section = chunk.Value
                .Item
                .GetSection(sectionIndex);
            if (section is null)
            {
                return (null, 0, 0);
            }

            // Either neighbor section may be null; they are read only while sampling
            // ambient-occlusion neighbors.
            var topSection = chunk.Value
                .Item
                .GetSection(sectionIndex + 1);

            var bottomSection = chunk.Value
                .Item
                .GetSection(sectionIndex - 1);

            var sectionRelativeY = _worldMetrics.GetSectionRelativeBlockY(y);
            var chunkRelative = new BlockPoint(x, z)
                .ToChunkRelative(new MinecraftWorldMetrics());

            var relX = chunkRelative.X;
            var relZ = chunkRelative.Z;

            var blockStateIndex =
                section.GetBlockStateIndex(relX, relZ, sectionRelativeY);

            // A null index means no state is stored at this position, which is treated the same as
            // air.
            if (blockStateIndex == null ||
                blockStateIndex == _blockRegistry.Air.Index)
            {
                return (null, 0, 0);
            }

            // Skip blocks that are filtered out of display by the active filter.
            if (_sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(blockStateIndex.Value)?.IsFiltered == true)
            {
                return (null, 0, 0);
            }

            var blockState = _blockRegistry.GetBlockState(blockStateIndex.Value);

            // Underwater plants are rendered as water.
            if (blockState.Block.Name == "minecraft:kelp" || blockState.Block.Name == "minecraft:seagrass" ||
                blockState.Block.Name == "minecraft:tall_seagrass")
            {
                blockState = _blockRegistry.Water;
                blockStateIndex = blockState.Index;
            }

            // Looked up after any water substitution, so parameters match the block actually
            // drawn.
            var blockStateParams = _paramsProvider.Item.Get(blockState.Index);
            var blockModel = _blockModelSource.Item.GetItem(blockStateIndex.Value);
            if (blockModel == null)
            {
                return (null, 0, 0);
            }
            // Sample the 3x3x3 neighborhood around the block (up/down may come from adjacent sections) and record
            // which neighbors are opaque full cubes. This is only done when ambient occlusion is enabled.
            var neighbors = 0;

            // Needs both the renderer-wide flag and the state's own ambient-occlusion parameter;
            // otherwise the mask stays 0.
            if (_useAmbientOcclusion && blockStateParams?.AmbientOcclusion == true)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        // Only sample neighbors that belong to this chunk.
                        if (relX + dx < 0 || relX + dx >= 16 ||
                            relZ + dz < 0 || relZ + dz >= 16)
                        {
                            continue;
                        }

                        // Some neighbors may fall in a section adjacent to the current one along y; in that case the
                        // sibling section is the actual source of data.
                        for (var dy = -1; dy <= 1; dy++)
                        {
                            var y2 = dy;
                            var source = section;
                            // The shift remaps the row into the adjacent section. For example
                            // sectionRelativeY 0 with dy -1 gives y2 15, reading row 15 of the
                            // section below; sectionRelativeY 15 with dy 1 gives y2 -15, reading
                            // row 0 of the section above.
                            if (sectionRelativeY + y2 < 0 && bottomSection != null)
                            {
                                y2 += 16;
                                source = bottomSection;
                            }
                            else if (sectionRelativeY + y2 > 15 &&
                                     topSection != null)
                            {
                                y2 -= 16;
                                source = topSection;
                            }

                            // Reached when the needed adjacent section is null: the row would fall
                            // outside 0..15, so that neighbor is skipped.
                            if (sectionRelativeY + y2 < 0 || sectionRelativeY + y2 >= 16)
                            {
                                continue;
                            }

                            var neighborIndex = source
                                .GetBlockStateIndex(relX + dx, relZ + dz, sectionRelativeY + y2);
                            if (neighborIndex is null || neighborIndex == _blockRegistry.Air.Index)
                            {
                                continue;
                            }

                            // Filtered-out neighbors render as air, so they don't contribute to the mask.
                            if (_sliceGeneratorBlockStateSettingsProvider.GetBlockStateSettings(neighborIndex.Value)?.IsFiltered == true)
                            {
                                continue;
                            }

                            var neighborParams = _paramsProvider.Item.Get(neighborIndex.Value);
                            if (neighborParams?.IsFullCube == true)
                            {
                                // The center offset (0,0,0) is also sampled, so the block itself
                                // sets its bit when it is a full cube.
                                neighbors = NeighborMap.Set(neighbors, dx, dy, dz);
                            }
                        }
                    }
                }
            }

            // Uses the possibly substituted index, so swapped plants take the water tint.
            var tint = GetTint(chunk.Value, section, relX, relZ, sectionRelativeY, y, blockStateIndex);
            return (_cachingBlockImageSource
                .Item
                .GetImageAndHitTest(blockStateIndex.Value, true, true), neighbors, tint);
        }

        /// <summary>
        /// Reads the biome from the section when it has its own biome data, using the
        /// section-relative y. Otherwise it reads from the chunk using the absolute y. The result
        /// is 0 when there is no biome, no overground style, or no matching tint color.
        /// </summary>
        private uint GetTint(
            IRef<IWorldChunk> chunk,
            IWorldChunkSection section,
            int relX,
            int relZ,
            int relY,
            int y,
            [DisallowNull] int? blockStateIndex)
        {
            var tint = 0U;
            var biomeIndex = section.HasBiomes
                ? section.GetBiomeIndex(relX, relZ, relY)
                : chunk.Item.GetBiomeIndex(
                    relX,
                    relZ,
                    y
                );

            if (biomeIndex.HasValue)
            {
                var blockStyle = _styleProvider.GetOvergroundStyle(blockStateIndex.Value, biomeIndex);
                if (blockStyle is not null)
                {
                    var biomeTints = !biomeIndex.HasValue
                        ? _biomeTintsProvider.DefaultBiomeTints
                        : _biomeTintsProvider.GetBiomeTints(biomeIndex.Value);

                    // Only the Water, Foliage and Grass texture tints produce a color; any other
                    // value leaves 0. Each channel falls back to the default biome tints, and if
                    // both are null the tint stays 0.
                    if (blockStyle.TextureTint == TextureTint.Water)
                    {
                        var water = biomeTints.Water ?? _biomeTintsProvider.DefaultBiomeTints.Water;
                        tint = water?.PackedValue ?? tint;
                    } else if (blockStyle.TextureTint == TextureTint.Foliage)
                    {
                        var foliage = biomeTints.Foliage ?? _biomeTintsProvider.DefaultBiomeTints.Foliage;
                        tint = foliage?.PackedValue ?? tint;
                    }
                    else if (blockStyle.TextureTint == TextureTint.Grass)
                    {
                        var grass = biomeTints.Grass ?? _biomeTintsProvider.DefaultBiomeTints.Grass;
                        tint = grass?.PackedValue ?? tint;
                    }
                }
            }

            return tint;
        }
    }
}
