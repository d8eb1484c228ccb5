/*
 * Turns chunk columns into a TerrainDbTile. Each column's runs from BlocksToTerrainDbConverter
 * become compact TerrainDbBlockData entries in one flat Blocks array. Per-column arrays record
 * where each column's entries start, how many there are and its top Y. Block states and biomes are
 * stored as indices into palettes built per tile, with air fixed at block palette index 0.
 * GenerateDbChunk builds a tile from one chunk. GenerateDbTile fills a larger tile from a region,
 * chunk by chunk, and marks absent chunks as empty columns.
 */
using System.Buffers;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;
using Peltafen.Geometry;

namespace Peltafen.Core.Tiles.Terrain.Db;

public class TerrainDbGenerator
{
    private readonly WorldMetrics _worldMetrics;

    private readonly WorldType _worldType;

    public TerrainDbGenerator(IBlockRegistry blockRegistry, IBiomeRegistry biomeRegistry, WorldMetrics worldMetrics, WorldType worldType)
    {
        BlockRegistry  = blockRegistry;
        BiomeRegistry  = biomeRegistry;
        _worldMetrics  = worldMetrics;
        _worldType     = worldType;
    }

    public IBiomeRegistry BiomeRegistry { get; }
    public IBlockRegistry BlockRegistry { get; }

    /// <summary>
    /// Lazy iterator: the tile's per-column arrays are written only as the result is enumerated.
    /// offset is the Blocks index the first yielded entry will occupy, so callers must pass the
    /// current entry count and enumerate at once.
    /// </summary>
    private static IEnumerable<TerrainDbBlockData> AddChunkBlocks(IWorldChunk chunkDataSource, TerrainDbTile tile,
        PaletteBuilder<int> paletteBuilder, PaletteBuilder<int> biomePaletteBuilder, int offset, IBlockRegistry blockRegistry, WorldMetrics worldMetrics, WorldType worldType)
    {
        var blocksToDb =
            new BlocksToTerrainDbConverter(chunkDataSource, blockRegistry.Air, true, true, worldMetrics, worldType);

        foreach (var bp in chunkDataSource.Location.ToBlockRect(worldMetrics).EnumBlocksZx())
        {
            var rbp   = bp.ToTileRelative(tile.TileSize);
            var cbp   = bp.ToTileRelative(worldMetrics.BlocksPerChunk);
            // Row-major index with X varying fastest, matching the tile arrays.
            var inx   = rbp.Z * tile.TileSize + rbp.X;
            var currY = chunkDataSource.MaxY;

            // The column's top is recorded as the chunk's MaxY, where the first run starts.
            tile.TopYs[inx] = currY;
            ushort count = 0;

            blocksToDb.ResetToBlockPoint(bp, worldMetrics, worldType);

            while (blocksToDb.MoveNext())
            {
                var b = blocksToDb.Current;

                // The biome is sampled from the chunk at the run's top Y, tracked by subtracting
                // each run's Count. The converter's own Biome value is not used here.
                var biome = chunkDataSource.GetBiomeIndex(cbp.X, cbp.Z, currY);

                yield return new TerrainDbBlockData
                {
                    Count = b.Count,
                    PaletteIndex = paletteBuilder.GetOrAddPaletteIndex(b.BlockState ?? blockRegistry.Air.Index),
                    BiomePaletteIndex = biome is null ? -1 : biomePaletteBuilder.GetOrAddPaletteIndex(biome.Value),
                    Light = b.Light
                };

                count++;
                currY -= b.Count;
            }

            // Columns without runs get offset -1 and count 0.
            tile.BlockOffsets[inx] = count == 0 ? -1 : offset;
            tile.BlockCounts[inx]  = count;

            offset += count;
        }
    }

    /// <summary>
    /// Marks every column of an absent chunk as having no top and no blocks; their counts keep the
    /// initial 0.
    /// </summary>
    private void AddEmptyChunk(ChunkPoint chunkPoint, TerrainDbTile tile)
    {
        foreach (var bp in chunkPoint.ToBlockRect(_worldMetrics).ToTileRelative(tile.TileSize).EnumBlocksZx())
        {
            var inx = bp.Z * tile.TileSize + bp.X;

            tile.TopYs[inx]        = short.MinValue;
            tile.BlockOffsets[inx] = -1;
        }
    }

    public TerrainDbTile GenerateDbChunk(IWorldChunk sourceChunk)
    {
        // One chunk becomes one tile, BlocksPerChunk wide, located at the chunk's X and Z.
        var tile = new TerrainDbTile(new IntPoint(sourceChunk.Location.X, sourceChunk.Location.Z), _worldMetrics.BlocksPerChunk, _worldMetrics);

        var paletteBuilder = new PaletteBuilder<int>();
        paletteBuilder.GetOrAddPaletteIndex(BlockRegistry.Air.Index); //Must be 0 to support default land (or 'empty' block states)

        var biomePaletteBuilder = new PaletteBuilder<int>();

        // ToArray enumerates the lazy iterator here, which is when the tile's per-column arrays
        // get filled.
        tile.Blocks = AddChunkBlocks(sourceChunk, tile, paletteBuilder, biomePaletteBuilder, 0, BlockRegistry, _worldMetrics, _worldType).ToArray();

        tile.Palette       = paletteBuilder.Palette;
        // If no biome was seen, BiomePalette stays null, and readers then give a null biome.
        tile.BiomePalette  = biomePaletteBuilder.Palette.Count == 0 ? null : biomePaletteBuilder.Palette;

        return tile;
    }

    public async Task<TerrainDbTile> GenerateDbTile(IWorldRegion sourceRegion, IntPoint tileLocation, int tileSize, CancellationToken ctsToken)
    {
        var tileRect = tileLocation.ToBlockRect(tileSize);

        // The whole tile must lie inside the region's chunk bounds.
        if (!sourceRegion.BoundsChunkRect.ToBlockRect(_worldMetrics).Contains(tileRect))
            throw new InvalidOperationException();

        var result = new TerrainDbTile(tileLocation, tileSize, _worldMetrics);

        var blockList    = new List<TerrainDbBlockData>();
        
        var paletteBuilder = new PaletteBuilder<int>();
        paletteBuilder.GetOrAddPaletteIndex(BlockRegistry.Air.Index); //Must be 0 to support default land (or 'empty' block states)

        var biomePaletteBuilder = new PaletteBuilder<int>();

        foreach (var cp in result.ChunkRect.EnumChunksZx())
        {
            ctsToken.ThrowIfCancellationRequested();

            if (!sourceRegion.HasChunk(cp))
            {
                AddEmptyChunk(cp, result);
                continue;
            }

            // The chunk is disposed at the end of this iteration, after AddRange has fully
            // enumerated its blocks.
            using var worldChunk = await sourceRegion.GetChunk(cp, ctsToken).ConfigureAwait(false);

            if (worldChunk is null || worldChunk.Sections.Count == 0)
            {
                AddEmptyChunk(cp, result);
                continue;
            }

            // blockList.Count is read before AddRange appends, so it is the Blocks index of this
            // chunk's first entry.
            blockList.AddRange(AddChunkBlocks(worldChunk, result, paletteBuilder, biomePaletteBuilder, blockList.Count, BlockRegistry, _worldMetrics, _worldType));
        }

        result.Blocks = blockList.ToArray();
        result.Palette = paletteBuilder.Palette;
        result.BiomePalette = biomePaletteBuilder.Palette.Count == 0 ? null : biomePaletteBuilder.Palette;

        return result;
    }
}
