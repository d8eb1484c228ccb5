/*
 * Exposes a Hytale RocksDB world as one dimension. CreateAsync builds the object, then
 * InitializeAsync opens the database, indexes every chunk and installs a region provider. That
 * provider's factory builds a region only for coordinates present in the index. If initialization
 * throws, the dimension is disposed, which closes the database if it was opened, and the exception
 * is rethrown.
 */
namespace Peltafen.Level.DataSources.Hytale.RocksDbStorage;

using Abstractions;
using Abstractions.DataSources;
using Geometry;
using Peltafen.Hytale;
using Java;
using Serilog;

public class HytaleWorldDbDimension : IWorldDimension
{
	private HytaleDimensionIndex _index = null!;
	/// <summary>
	/// Assigned in InitializeAsync; DisposeAsync checks it for null because initialization can fail
	/// before it is set.
	/// </summary>
	private HytaleRocksDb _db = null!;

	protected readonly ILogger Logger;

	private HytaleWorldDbDimension(HytaleWorld hytaleWorld, string dbPath, string dimensionId, IWorldRegistry registry,
		ILogger logger)
	{
		DimensionId = dimensionId;
		Logger = logger.ForContext("SourceContext", nameof(HytaleWorldDbDimension));

		// The vertical limits are fixed here rather than read from the store.
		MinY = 0;
		MaxY = 319;
		SeaY = 114;
		MountainY = 160;
	}

	public async ValueTask DisposeAsync()
	{
		if (_db != null)
			_db.Dispose();
	}

	public string DimensionId { get; }
	public int? DimensionNumber { get; }
	public int MinY { get; }
	public int MaxY { get; }
	public int SeaY { get; }
	public int MountainY { get; }
	public IRegionProvider<IWorldRegion> Regions { get; private set; }
	public IRegionProvider<IWorldEntityRegion> EntityRegions { get; }

	public static async Task<IWorldDimension> CreateAsync(HytaleWorld hytaleWorld, string dbPath, string dimensionId, IWorldRegistry registry, ILogger logger, IProgressHandler progressHandler, CancellationToken ctsToken)
	{
		var result = new HytaleWorldDbDimension(hytaleWorld, dbPath, dimensionId, registry, logger);
		try
		{
			await result.InitializeAsync(dbPath, ctsToken, progressHandler, registry).ConfigureAwait(false);
		}
		catch
		{
			await result.DisposeAsync().ConfigureAwait(false);
			throw;
		}

		return result;
	}

	private async Task InitializeAsync(string dbPath, CancellationToken ctsToken, IProgressHandler progressHandler, IWorldRegistry registry)
	{
		_db = new HytaleRocksDb(dbPath);

		// build index of the dimension
		var index = await HytaleDimensionIndex.Create(_db, Logger, ctsToken, progressHandler).ConfigureAwait(false);
		_index = index;
		// instantiate our regions
		Regions = new HytaleWorldDbRegionProvider<IWorldRegion>(_index, regionPoint =>
		{
			if (!_index.Regions.TryGetValue(regionPoint, out var indexRegion))
				return null;

			return new HytaleWorldDbRegion(regionPoint, _db, indexRegion, registry);
		});
	}
}
