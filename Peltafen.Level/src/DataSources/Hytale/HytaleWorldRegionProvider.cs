/*
 * Keeps a concurrent map of the region coordinates found as region files in one folder, each
 * paired with metadata that is computed lazily. GetRegion opens a region by reading its file and
 * passing the result to the supplied factory. RefreshAsync rescans the folder and reconciles the
 * map. On Windows, when the folder exists, a file watcher updates the map between rescans. Every
 * change recomputes the bounding rectangle and then raises RegionsChanged on a thread-pool task.
 */
namespace Peltafen.Level.DataSources.Hytale;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Abstractions;
using Abstractions.DataSources;
using Geometry;
using Peltafen.Hytale;
using Java;
using Minecraft.Nbt.Tags;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;

public class HytaleWorldRegionProvider<T> : IJavaRegionProvider<T> where T : class
{
	/// <summary>
	/// Having a key means the region file exists; a null value means its metadata has not been
	/// computed yet or was reset by a file change.
	/// </summary>
	private readonly ConcurrentDictionary<RegionPoint, RegionMetadata> _regions = new();
	private readonly FileSystemWatcher? _watcher;
	private readonly Func<HytaleIndexedStorageFile, T> _createRegion;
	private readonly Signal<HytaleWorldRegionProvider<T>> _regionsChanged = new();

	public HytaleWorldRegionProvider(HytaleWorld world, string regionsPath, IWorldRegistry registry, Func<HytaleIndexedStorageFile, T> createRegion)
	{
		RegionsPath = regionsPath;
		_createRegion = createRegion;
		RegionsChanged = _regionsChanged.AsObservable();

		HytaleRegionFolder = new HytaleRegionFolder(regionsPath);

		// The watcher is created only on Windows and only if the folder already exists; everywhere
		// else the map changes only through RefreshAsync.
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			if (Directory.Exists(regionsPath))
			{
				_watcher = new FileSystemWatcher(regionsPath);

				_watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;

				_watcher.Changed += (object sender, FileSystemEventArgs args) =>
				{
					RegionFileChanged(args.Name);
				};

				_watcher.Created += (object sender, FileSystemEventArgs args) =>
				{
					RegionFileCreated(args.Name);
				};

				_watcher.Deleted += (object sender, FileSystemEventArgs args) =>
				{
					RegionFileDeleted(args.Name);
				};

				_watcher.Renamed += (object sender, RenamedEventArgs args) =>
				{
					// The old name is removed only when its directory string equals
					// HytaleRegionFolder.Path, so a file moved in from elsewhere is only added.
					if (Path.GetDirectoryName(args.OldFullPath) == HytaleRegionFolder.Path) RegionFileDeleted(args.OldName);
					RegionFileCreated(args.Name);
				};

				_watcher.Filter = "*.region.bin";
				_watcher.IncludeSubdirectories = false;

				// Events are switched on last, after the handlers, filter and subdirectory setting
				// are in place.
				_watcher.EnableRaisingEvents = true;
			}
	}

	public HytaleRegionFolder HytaleRegionFolder { get; }
	public IObservable<IJavaRegionProvider<T>> RegionsChanged { get; }
	public string RegionsPath { get; }

	/// <summary>
	/// Bounding rectangle of all known regions, set by OnRegionsChanged and used by HasRegions to
	/// accept or reject a rectangle without probing.
	/// </summary>
	public RegionRect BoundsRegionRect { get; private set; }

	public async ValueTask DisposeAsync()
	{
		if (_watcher is not null) await DisposeOrReleaseAsync(_watcher).ConfigureAwait(false);
		await DisposeOrReleaseAsync(_regionsChanged).ConfigureAwait(false);
	}

	public async Task<RootTag?> GetChunkNbt(ChunkPoint c, CancellationToken ctsToken)
	{
		return null;
	}

	public string? GetRegionFileName(RegionPoint region)
	{
		if (!HasRegion(region))
			return null;

		return HytaleRegionFolder.GetRegionFileName(region);
	}

	public async Task RefreshAsync(CancellationToken ctsToken, IProgressHandler? progressHandler = null)
	{
		await Task.Run(() =>
		{
			int regionsFound = 0;

			var regionsFoundSet = HytaleRegionFolder.EnumRegions(ctsToken).Select(s =>
			{
				ctsToken.ThrowIfCancellationRequested();

				// The counter counts every entry the enumeration yields and only feeds the
				// progress text; the set removes duplicates.
				int localCount = Interlocked.Increment(ref regionsFound);

				progressHandler?.ProgressText($"{localCount} regions found");

				return s;
			}).ToHashSet();

			// New coordinates start with null metadata, and entries missing from the scan are
			// dropped, so cached metadata of unchanged regions survives a refresh.
			foreach (var n in regionsFoundSet.Where(r => !_regions.ContainsKey(r))) _regions.TryAdd(n, null);

			foreach (var o in _regions.Keys.Where(r => !regionsFoundSet.Contains(r))) _regions.TryRemove(o, out _);
		}).ConfigureAwait(false);

		OnRegionsChanged();
	}

	public async Task<T?> GetRegion(RegionPoint regionPoint, CancellationToken ctsToken)
	{
		if (!HasRegion(regionPoint))
			return null;

		string? filename = HytaleRegionFolder.GetRegionFileName(regionPoint)!;

		// A zero-length file counts as no region and is never opened.
		if (new FileInfo(filename).Length == 0) return null;

		var file = await HytaleIndexedStorageFile.OpenRead(filename, regionPoint).ConfigureAwait(false);

		return _createRegion(file);
	}

	public byte[]? GetRegionHash(RegionPoint regionPoint)
	{
		return GetRegionMetadata(regionPoint)?.Hash;
	}

	public IEnumerable<RegionPoint> GetRegions()
	{
		return _regions.Keys;
	}

	public IEnumerable<RegionPoint> GetRegions(RegionRect regionRect)
	{
		// Scans whichever side is smaller: a 100×100 rectangle (10,000 cells) checked against 50
		// known regions filters those 50 keys, while a 2×2 rectangle probes just its 4 cells.
		if ((double)regionRect.Width * regionRect.Height > _regions.Count)
			return _regions.Keys.Where(regionRect.Contains);

		return regionRect.EnumRegionsZx().Where(r => _regions.ContainsKey(r));
	}

	public IReadOnlyDictionary<RegionPoint, byte[]?> GetRegionsWithHash()
	{
		// If metadata cannot be produced for an entry, that entry gets an empty array instead of
		// null.
		return _regions.ToDictionary(p => p.Key, p => GetRegionMetadata(p.Key)?.Hash ?? Array.Empty<byte>());
	}

	public bool HasRegion(RegionPoint regionPoint)
	{
		return _regions.ContainsKey(regionPoint);
	}

	public bool HasRegions(RegionRect regionRect)
	{
		if (!regionRect.IntersectsWith(BoundsRegionRect))
			return false;

		// When the bounds lie wholly inside the rectangle, the answer is true without probing any
		// cell.
		if (regionRect.Contains(BoundsRegionRect))
			return true;

		if ((double)regionRect.Width * regionRect.Height > _regions.Count) return _regions.Keys.Any(regionRect.Contains);

		return regionRect.EnumRegionsZx().Any(r => _regions.ContainsKey(r));
	}

	private RegionMetadata? GetRegionMetadata(RegionPoint regionPoint)
	{
		if (!_regions.TryGetValue(regionPoint, out var data))
			return null;

		// Metadata is computed here and cached in the map. The hash covers only the file's
		// last-write time, so a rewrite with identical bytes changes it, and a content change that
		// keeps the write time does not.
		if (data == null)
		{
			string? path = GetRegionFileName(regionPoint);

			if (path == null)
				return null;

			var fi = new FileInfo(path);
			data = new RegionMetadata
			{
				Timestamp = fi.LastWriteTime,
				FileSize = (int)fi.Length,
				Hash = System.Security.Cryptography.SHA256.HashData(BitConverter.GetBytes(fi.LastWriteTime.ToBinary()))
			};
			_regions[regionPoint] = data;
		}

		return data;
	}

	private void OnRegionsChanged()
	{
		BoundsRegionRect = RegionRect.BoundsRectOf(_regions.Keys);

		// Subscribers are notified on a thread-pool task, so watcher callbacks are not blocked and
		// the notification can arrive after this method returns.
		Task.Run(() => { _regionsChanged.OnNext(this); });
	}

	private void RegionFileChanged(string name)
	{
		if (name is null) return;

		if (!HytaleRegionFolder.TryParseRegionFileName(name, out var regionPoint)) return;

		// The indexer resets the metadata so the next hash request recomputes it, and it also adds
		// the key if the file was unknown.
		_regions[regionPoint] = null;
		OnRegionsChanged();
	}

	private void RegionFileCreated(string argsName)
	{
		if (argsName is null) return;

		if (!HytaleRegionFolder.TryParseRegionFileName(argsName, out var regionPoint)) return;

		// The signal fires only when the coordinate is new, so a repeated create event raises
		// nothing.
		if (_regions.TryAdd(regionPoint, null))
			OnRegionsChanged();
	}

	private void RegionFileDeleted(string argsName)
	{
		if (argsName is null) return;

		if (!HytaleRegionFolder.TryParseRegionFileName(argsName, out var regionPoint)) return;

		// The signal fires only when an entry was actually removed.
		if (_regions.TryRemove(regionPoint, out _))
			OnRegionsChanged();
	}

	/// <summary>
	/// Prefers asynchronous disposal when the resource supports it and falls back to Dispose
	/// otherwise.
	/// </summary>
	internal static async ValueTask DisposeOrReleaseAsync(IDisposable resource)
	{
		if (resource is IAsyncDisposable asyncDisposable)
			await asyncDisposable.DisposeAsync().ConfigureAwait(false);
		else
			resource.Dispose();
	}
}
