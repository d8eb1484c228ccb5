/*
 * Serves the chunks of one region from the shared RocksDB store. Existence checks use the index
 * bitmap, so they never touch the database. GetChunk checks the bitmap, loads the raw bytes by
 * absolute chunk coordinates, extracts them into a HytaleChunkData and builds the chunk from that.
 */
namespace Peltafen.Level.DataSources.Hytale.RocksDbStorage;

using Abstractions;
using Abstractions.DataSources;
using Geometry;
using Peltafen.Hytale;
using Java.Flattened;

public class HytaleWorldDbRegion : IWorldRegion
{
	public HytaleWorldDbRegion(RegionPoint location, HytaleRocksDb db, HytaleIndexRegion indexRegion, IWorldRegistry registry)
	{
		Location = location;
		IndexRegion = indexRegion;
		Registry = registry;
		Db = db;
		BoundsChunkRect = Location.ToChunkRect(WorldMetrics.Hytale);
	}

	public HytaleIndexRegion IndexRegion { get; }

	public ChunkRect BoundsChunkRect { get; }

	public HytaleRocksDb Db { get; }
	public IWorldRegistry Registry { get; }

	public async Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, ChunkLoaderOptions options, CancellationToken ctsToken)
	{
		if (!HasChunk(chunkPoint)) return null;

		var chunkData = await LoadChunkData(chunkPoint, ctsToken).ConfigureAwait(false);

		if (chunkData is null) return null;

		return HytaleWorldChunk.Create(chunkPoint, chunkData, Registry);
	}

	private async Task<HytaleChunkData?> LoadChunkData(ChunkPoint chunkPoint, CancellationToken ctsToken)
	{
		var data = Db.LoadChunk(chunkPoint.X, chunkPoint.Z);
		// The bitmap can say a chunk exists while the database returns no data; that case yields a
		// null chunk.
		if (data == null) return null;

		var chunkData = new HytaleChunkData();
		chunkData.Location = chunkPoint;

		HytaleChunkExtractor.ExtractChunkData(data, chunkData, Registry);

		return chunkData;
	}

	public IEnumerable<ChunkPoint> GetChunkPoints()
	{
		var rect = Location.ToChunkRect(WorldMetrics.Hytale);

		// The x loop is outer and z is inner, so points come out column by column, while the bit
		// index uses the same z * ChunksPerRegion + x layout as SetChunk.
		for (int x = 0; x < WorldMetrics.Hytale.ChunksPerRegion; x++)
		for (int z = 0; z < WorldMetrics.Hytale.ChunksPerRegion; z++)
		{
			int index = (z) * WorldMetrics.Hytale.ChunksPerRegion + x;
			if (IndexRegion.Chunks[index])
				yield return new ChunkPoint(x + rect.TopLeft.X, z + rect.TopLeft.Z);
		}
	}

	public bool HasChunk(ChunkPoint chunkPoint)
	{
		// Only the relative position is used, so callers are expected to pass points that lie
		// inside this region.
		var relativeChunk = chunkPoint.ToRegionRelative(WorldMetrics.Hytale);

		int index = relativeChunk.Z * WorldMetrics.Hytale.ChunksPerRegion + relativeChunk.X;


		return IndexRegion.Chunks[index];
	}

	public bool HasAnyChunk(ChunkRect chunkRect)
	{
		throw new NotImplementedException();
	}

	public Task<IWorldChunk?> GetChunk(ChunkPoint chunkPoint, CancellationToken ctsToken)
	{
		return GetChunk(chunkPoint, ChunkLoaderOptions.Default, ctsToken);
	}

	/// <summary>
	/// The database belongs to the dimension, so this region has nothing to release.
	/// </summary>
	public void Dispose()
	{
	}

	public RegionPoint Location { get; }
}
