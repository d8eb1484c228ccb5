/*
 * Turns a terrain database tile into a slice tile that keeps at most one block per column. For
 * each column of the tile's block rect, a reused converter is reset with the column's block
 * enumerator and stored top Y, and only its first yielded block is used. Column metadata goes into
 * the tile's parallel arrays. Blocks with a state are appended to a flat list and encoded through
 * a block-state palette and a biome palette. Lists and palettes are local to each call, so one
 * generator can produce many tiles one after another.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Geometry;
using Peltafen.Level;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public class SliceGenerator
{
    public ISliceGeneratorBlockStateSettingsProvider SliceGeneratorBlockStateSettingsProvider;
    private WorldMetrics _worldMetrics;
    public SliceGenerator(IBlockRegistry blockRegistry, SliceGeneratorOptions options, ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider, WorldMetrics worldMetrics)
    {
        BlockRegistry = blockRegistry;
        Options = options;
        SliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        _worldMetrics = worldMetrics;
    }

    public IBlockRegistry BlockRegistry { get; }
    public SliceGeneratorOptions Options { get; }

    /// <summary>
    /// Allocates an empty slice tile of the same location and size as the source tile.
    /// </summary>
    private SliceTile CreateTile(IntPoint tileLocation, int tileSize)
    {
        return new SliceTile(tileLocation, tileSize, _worldMetrics);
    }

    public SliceTile GenerateSlice(TerrainDbTile dbTile)
    {
        var tile = CreateTile(dbTile.TileLocation, dbTile.TileSize);
        // Palette indices are assigned in first-seen order, so the first value added gets index 0.
        var paletteBuilder = new PaletteBuilder<int>();
        // Air needs to be 0 for default
        paletteBuilder.GetOrAddPaletteIndex(BlockRegistry.Air.Index);
        var biomesPaletteBuilder = new PaletteBuilder<int>();
        var terrainBlocks = new List<TerrainDbBlockData>();
        // Makes sure the registry has a waterlogged property with a string value true, encoded as
        // network little-endian NBT, before any column is converted.
        var waterloggedProperty = BlockRegistry.GetOrAddBlockProperty("waterlogged");
        waterloggedProperty.GetOrAddValue(Encoding.UTF8.GetBytes("true"), TagType.String, BinaryNbtFormat.NetworkLittleEndian);
        // One converter instance is reused; Reset must run before each MoveNext because it
        // replaces the enumerator and top Y.
        var converter = new TerrainDbBlocksToSliceBlocksConverter();
        foreach (var blockPoint in tile.TileLocation.ToBlockRect(tile.TileSize).EnumBlocksZx())
        {
            converter.Reset(
                SliceGeneratorBlockStateSettingsProvider,
                Options,
                BlockRegistry,
                dbTile.GetBlocksRecycling(blockPoint).GetEnumerator(),
                dbTile.TopYs[dbTile.GetArrayIndex(blockPoint)],
                false,
                false,
                false);
            // Only the first block the converter yields counts; a column with nothing yields null
            // and keeps the default zeros in the metadata arrays.
            var sliceBlock = converter.MoveNext() ? converter.Current : null;
            var arrayIndex = tile.GetArrayIndex(blockPoint);
            // The offset points at the entry about to be appended. If the list already holds 2
            // entries and this column has a state, the offset is 2 and the count is 1; otherwise
            // the offset is -1 and the count is 0.
            tile.BlockOffsets[arrayIndex] = (sliceBlock is { BlockState: not null }) ? terrainBlocks.Count : -1;
            tile.BlockCounts[arrayIndex] = (sliceBlock is { BlockState: not null }) ? (byte)1 : (byte)0;
            // Metadata is copied whenever a block was yielded, even one with no state, so cave
            // height, depth and top Y can exist without a stored block.
            if (sliceBlock != null)
            {
                tile.CaveHeights[arrayIndex] = sliceBlock.CaveHeight;
                tile.Depths[arrayIndex] = sliceBlock.Depth;
                tile.TopYs[arrayIndex] = sliceBlock.TopY;
                tile.Undergrounds[arrayIndex] = sliceBlock.IsUnderground;
            }
            if (sliceBlock is { BlockState: not null })
            {
                // A missing biome is stored as palette index -1 rather than being added to the
                // biome palette.
                terrainBlocks.Add(new TerrainDbBlockData()
                {
                    Count = sliceBlock.Count,
                    Light = sliceBlock.Light,
                    PaletteIndex = paletteBuilder.GetOrAddPaletteIndex(sliceBlock.BlockState.Value),
                    BiomePaletteIndex = (sliceBlock.Biome == null) ? -1 : biomesPaletteBuilder.GetOrAddPaletteIndex(sliceBlock.Biome.Value),
                });
            }
        }
        tile.Blocks = terrainBlocks.ToArray();
        tile.Palette = paletteBuilder.Palette;
        // A tile with no biome data at all gets a null biome palette instead of an empty one.
        tile.BiomePalette = biomesPaletteBuilder.Palette.Count == 0 ? null : biomesPaletteBuilder.Palette;
        return tile;
    }
}
