/*
 * Marks which chunks of one region exist in a bitmap indexed z * ChunksPerRegion + x. For example,
 * if ChunksPerRegion were 32, relative chunk (3, 2) would set bit 67.
 */
namespace Peltafen.Level.DataSources.Hytale.RocksDbStorage;

using System.Collections;
using Geometry;
using Hytale;

public class HytaleIndexRegion
{
	private readonly object _lock = new();
	public BitArray Chunks { get; set; } = new(WorldMetrics.Hytale.ChunksPerRegion * WorldMetrics.Hytale.ChunksPerRegion);

	public void SetChunk(ChunkPoint c)
	{
		var chunkRelative = c.ToRegionRelative(WorldMetrics.Hytale);

		int index = chunkRelative.Z * WorldMetrics.Hytale.ChunksPerRegion + chunkRelative.X;

		if (!Chunks[index]) Chunks[index] = true;
	}
}
