/*
 * Disposable per-block highlight data source over a BlockRect. Prepare takes block state and biome
 * arrays and returns a bool; ProcessBlock takes one block point with a slice converter and its
 * chunk.
 */
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.Render.Terrain.Highlight;

public interface IHighlightBlockDataSource : IDisposable
{
    void ProcessBlock(BlockPoint blockPoint, TerrainDbBlocksToSliceBlocksConverter dbToSlice, IWorldChunk chunk);
    bool Prepare(ReadOnlyMemory<int> blockStates, ReadOnlyMemory<int> biomes);
    BlockRect BlockRect { get; }
}
