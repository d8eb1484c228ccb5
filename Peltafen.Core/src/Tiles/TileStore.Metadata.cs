/*
 * Keeps tiles of one size as files under a root folder, grouped into subfolders of 10×10 tiles,
 * with one JSON metadata file per subfolder. Saves for the same tile point are chained so they run
 * one after another. While a save is pending, HasTile and reads answer from the in-flight task
 * rather than from disk. Metadata reads and writes share one lock because every write rewrites the
 * whole shared JSON file.
 */
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Globalization;
using Peltafen.Geometry;
using Peltafen.Minecraft.Geometry;

namespace Peltafen.Core.Tiles;

public class TileStore<TTile, TMetadata> : ITileStore<TTile,TMetadata>
    where TTile : class, ITile
    where TMetadata : class, ITileMetadata
{
    /// <summary>
    /// Serializes the read-modify-write of metadata files in this instance; without it, two writes
    /// for tiles in one folder could each drop the other's entry.
    /// </summary>
    readonly object _metadataLock = new object();

    /// <summary>
    /// Holds the newest pending save task per tile point; an entry is removed when that save
    /// finishes.
    /// </summary>
    readonly ConcurrentDictionary<IntPoint, Task<TTile>> _savingTiles = new ConcurrentDictionary<IntPoint, Task<TTile>>();

	public TileStore(int tileSize, ITileSerializer<TTile> tileSerializer, string rootPath, string extension)
	{
		if (string.IsNullOrWhiteSpace(rootPath))
			throw new ArgumentException("rootPath");

		TileSize = tileSize;
		TileSerializer = tileSerializer;
		RootPath = rootPath;
		Extension = extension;
		MetadataFileExtension = ".json";
	}

	public string RootPath { get; }

	public ITileSerializer<TTile> TileSerializer { get; }

	public string MetadataFileExtension { get; }

    public string Extension { get; }

    public int TileSize { get; }

    public virtual bool HasTile(IntPoint tilePoint)
    {
        // A tile being saved counts as present even before its file exists.
        if (_savingTiles.ContainsKey(tilePoint))
            return true;

        return (File.Exists(GetTileFileName(tilePoint)));
    }

    public async Task<TTile> GetTileAsync(IntPoint tilePoint, CancellationToken ctsToken)
    {
		var tile = await LoadTileAsync(tilePoint, ctsToken).ConfigureAwait(false);
        return tile;
	}

    public TMetadata GetTileMetadata(IntPoint tilePoint)
    {
        lock (_metadataLock)
        {
            var metadataFileName = GetTileMetadataFileName(tilePoint);
            if (!File.Exists(metadataFileName))
                return null;

            var json = File.ReadAllText(metadataFileName);
            var dictionary = JsonConvert.DeserializeObject<Dictionary<string, TMetadata>>(json);
            // Keys are "X,Z" in invariant culture, e.g. point (-3, 12) is stored under "-3,12".
            if (dictionary.TryGetValue(tilePoint.X.ToString(CultureInfo.InvariantCulture) + "," + tilePoint.Z.ToString(CultureInfo.InvariantCulture), out var metadata))
                return metadata;
            else
                return null;
        }
    }

    public void SetTileMetadata(IntPoint tilePoint, TMetadata metadata)
    {
        lock (_metadataLock)
        {
            var metadataFileName = GetTileMetadataFileName(tilePoint);

            Dictionary<string, TMetadata> dictionary;

            if (File.Exists(metadataFileName))
            {
                var metadataFileNameJson = File.ReadAllText(metadataFileName);
                dictionary = JsonConvert.DeserializeObject<Dictionary<string, TMetadata>>(metadataFileNameJson);
            }
            else
            {
                // Clearing metadata when no file exists does nothing, so no empty file is created.
                if (metadata == null)
                    return;
                dictionary = new Dictionary<string, TMetadata>();
            }

            var key = tilePoint.X.ToString(CultureInfo.InvariantCulture) + "," + tilePoint.Z.ToString(CultureInfo.InvariantCulture);
            // Null removes the key, but the file is still rewritten, possibly as an empty JSON
            // object.
            if (metadata == null)
                dictionary.Remove(key);
            else
                dictionary[key] = metadata;

            var json = JsonConvert.SerializeObject(dictionary, Formatting.Indented);
            File.WriteAllText(metadataFileName, json);

        }
    }

    public async Task RemoveTileAsync(IntPoint tilePoint)
    {
		// Only the tile file is deleted; its metadata entry and any pending save are left
		// untouched. With no await, the method completes synchronously.
		var fileName = GetTileFileName(tilePoint);
		if (File.Exists(fileName))
		{
			File.Delete(fileName);
		}
	}

    public async Task UpdateOrAddTileAsync(IntPoint tilePoint, TTile tile)
    {
        await SaveTileAsync(tile).ConfigureAwait(false);
    }

    protected virtual string GetTileFileName(IntPoint tilePoint)
    {
        var x = tilePoint.X;
        var z = tilePoint.Z;

        // Floor division puts 10 tiles per folder on each axis and handles negatives: x=-1 goes to
        // folder -1, x=9 to 0 and x=10 to 1, while truncating division would put -1 in folder 0.
        var subFolderX = (int)Math.Floor(tilePoint.X / 10d);
        var subFolderZ = (int)Math.Floor(tilePoint.Z / 10d);

        var extension = Extension;
        return Path.Combine(RootPath, subFolderX.ToString(CultureInfo.InvariantCulture), subFolderZ.ToString(CultureInfo.InvariantCulture), $"tile.{x}.{z}{extension}");
    }

    protected virtual string GetTileMetadataFileName(IntPoint tilePoint)
    {
        var tileFileName = GetTileFileName(tilePoint);
        // Every tile of one subfolder shares this single file, so up to 100 tiles' entries sit in
        // one JSON object.
        return Path.Combine(Path.GetDirectoryName(tileFileName), "peltafen.tileproperties.json");
    }

    async Task<TTile> LoadTileAsync(IntPoint tilePoint, CancellationToken ctsToken)
    {
        // During a save, the read waits for it and returns the saved tile object instead of
        // opening the file being written.
        if (_savingTiles.TryGetValue(tilePoint, out var tile))
        {
            var t = await tile;
            return t;
        }

        var fileName = GetTileFileName(tilePoint);
        // A missing file yields null.
        if (!File.Exists(fileName))
            return default;

        // FileShare.None opens the file exclusively, so another open of the same file at the same
        // time fails instead of sharing it.
        await using var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None, 4096, true);
        return await TileSerializer.DeserializeTileAsync(stream, tilePoint, TileSize).ConfigureAwait(false);
    }

    async Task SaveTileAsync(TTile tile)
    {
        Task<TTile> task;
        lock (_savingTiles)
        {
            // Under the lock, a new save for a point that is already being saved is chained after
            // the previous one with ContinueWith plus Unwrap. Writes to one file therefore run in
            // lock order, even if the earlier one faulted, and the map keeps only the newest task.
            task = _savingTiles.TryGetValue(tile.TileLocation, out var previous)
                ? previous.ContinueWith(_ => InternalSaveTileAsync(tile)).Unwrap()
                : InternalSaveTileAsync(tile);
            _savingTiles[tile.TileLocation] = task;
        }
        await task;
		// The entry is removed only if it still holds this task, so a newer chained save
		// registered in the meantime stays visible.
		_savingTiles.TryRemove(new KeyValuePair<IntPoint, Task<TTile>>(tile.TileLocation, task));
	}

    async Task<TTile> InternalSaveTileAsync(TTile tile)
    {
        var fileName = GetTileFileName(tile.TileLocation);
	    var directory = Path.GetDirectoryName(fileName);
	    if (directory != null && !Directory.Exists(directory))
		    Directory.CreateDirectory(directory);

        // FileMode.Create truncates any existing tile file before the new data is written.
        await using var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true);
        await TileSerializer.SerializeTileAsync(tile, stream).ConfigureAwait(false);
        return tile;
    }
}
