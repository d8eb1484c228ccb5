/*
 * Builds a map from region coordinates to per-region chunk bitmaps. It walks every chunk key in
 * the RocksDB store once, on a thread-pool task, and reports progress each time it finds a new
 * region.
 */
namespace Peltafen.Level.DataSources.Hytale.RocksDbStorage;

using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Abstractions.DataSources;
using Geometry;
using Peltafen.Hytale;
using Java;
using Serilog;

public class HytaleDimensionIndex
{
	private readonly ConcurrentDictionary<RegionPoint, HytaleIndexRegion> _regions = new();

	/// <summary>
	/// Instances come only from Create; Regions is a read-only view over the live dictionary, not a
	/// copy.
	/// </summary>
	private HytaleDimensionIndex()
	{
		Regions = new ReadOnlyDictionary<RegionPoint, HytaleIndexRegion>(_regions);
	}

	public IReadOnlyDictionary<RegionPoint, HytaleIndexRegion> Regions { get; }

	public static async Task<HytaleDimensionIndex> Create(HytaleRocksDb db, ILogger logger, CancellationToken ctsToken,
		IProgressHandler? progressHandler = null)
	{
		logger = logger.ForContext("SourceContext", nameof(HytaleDimensionIndex));

		logger.Information("Scanning world for chunks");

		var result = new HytaleDimensionIndex();
		await Task.Run(() =>
		{
			int totalRegions = 0;

			foreach (var c in db.EnumChunks())
			{
				// If cancellation is seen during the scan, the loop ends quietly and Create
				// returns the index as built so far.
				if (ctsToken.IsCancellationRequested)
					return;

				var rp = c.ToRegionPoint(WorldMetrics.Hytale);

				HytaleIndexRegion? region;

				// Only a region's first chunk logs and updates progress; later chunks just set
				// their bit.
				if (!result._regions.TryGetValue(rp, out region))
				{
					logger.Information("Found region {region}", rp);

					region = result._regions.GetOrAdd(rp, new HytaleIndexRegion());

					Interlocked.Increment(ref totalRegions);

					progressHandler?.Progress(0,
						$"Scanning world for chunks to determine world size ({totalRegions} regions found)...");
				}

				region.SetChunk(c);
			}
		}, ctsToken).ConfigureAwait(false);

		return result;
	}
}
