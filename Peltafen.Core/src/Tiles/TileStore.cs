/*
 * Stores tiles as one file each under a root folder and keeps per-tile metadata in shared CSV
 * files, each of which holds a group of tiles. Reads and writes for the same tile point are
 * chained, so each one starts only after the previous one finishes; _tileLock guards the table of
 * pending operations. Metadata files are loaded into an in-memory cache of at most MaxCacheSize
 * files, guarded by _metadataLock, and changes reach disk only when FlushMetadata runs or a file
 * is evicted from the cache. CloseAsync blocks new work and then waits for work already in
 * progress.
 */
using System.Globalization;
using System.Linq;
using Nito.AsyncEx;
using SixLabors.ImageSharp;
using Peltafen.Geometry;
using Path = System.IO.Path;

namespace Peltafen.Core.Tiles;

public class TileStore<TTile> : ITileStore<TTile> where TTile : class, ITile
{
    public const int MaxCacheSize = 32;
    public const int TrimCacheSize = 24;

    private readonly SemaphoreSlim _metadataLock = new(1,1);
    private readonly SemaphoreSlim _tileLock = new(1,1);
    private bool _isClosed;
    /// <summary>
    /// Holds the most recent pending load or save for each tile point; the next operation on that
    /// point is chained onto this task.
    /// </summary>
    private readonly Dictionary<IntPoint, Task> _tileOperations = new();
    /// <summary>
    /// Maps a metadata file key to its loaded dictionary; _metadataCacheEntries holds the same
    /// dictionaries ordered from least to most recently used.
    /// </summary>
    private readonly Dictionary<IntPoint, Dictionary<IntPoint, TileMetadata>> _metadataCacheIndex = new();
    private readonly List<Dictionary<IntPoint, TileMetadata>> _metadataCacheEntries = new();

    public TileStore(int tileSize, ITileSerializer<TTile> tileSerializer, string rootPath, string extension)
        
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException(nameof(rootPath));
        }

        TileSize = tileSize;
        TileSerializer = tileSerializer;
        RootPath = rootPath;
        Extension = extension;
        MetadataFileExtension = ".json";
    }

    public async Task CloseAsync()
    {
        // The flag is set first so that new calls fail in ThrowIfClosed while the waits below run.
        _isClosed = true;
        // Taking and releasing the lock waits for any metadata operation that already holds it to
        // finish.
        using (await _metadataLock.LockAsync().ConfigureAwait(false))
        {
        }

        var tasksToWait = new List<Task>();
        using (await _tileLock.LockAsync().ConfigureAwait(false))
        {
            // Takes a snapshot under the lock; operations added after this point are not awaited.
            tasksToWait.AddRange(_tileOperations.Values);
        }

        await Task.WhenAll(tasksToWait).ConfigureAwait(false);
    }

    public void ThrowIfClosed()
    {
        if (_isClosed)
        {
            throw new InvalidOperationException("TileStore is closed");
        }
    }

    public string RootPath { get; }

    public ITileSerializer<TTile> TileSerializer { get; }

    public string MetadataFileExtension { get; }

    public string Extension { get; }

    public int TileSize { get; }

    public Task FlushMetadata()
    {
        return Task.Run(async () =>
        {
            ThrowIfClosed();

            using var _ = await _metadataLock.LockAsync().ConfigureAwait(false);
            // Writes every cached metadata file and then empties the cache, so the next read loads
            // the file from disk again.
            foreach (var (key, value) in _metadataCacheIndex)
            {
                await SaveMetadata(key, value).ConfigureAwait(false);
            }

            _metadataCacheIndex.Clear();
            _metadataCacheEntries.Clear();
        });
    }

    public virtual bool HasTile(IntPoint tilePoint)
    {
        ThrowIfClosed();

        var tileFileName = GetTileFileName(tilePoint);
        return File.Exists(tileFileName);
    }

    public Task<TTile?> GetTileAsync(IntPoint tilePoint, CancellationToken ctsToken)
    {
        return Task.Run(async () =>
        {
            ThrowIfClosed();

            ctsToken.ThrowIfCancellationRequested();

            Task<TTile?> thisTask;
            using (await _tileLock.LockAsync(ctsToken).ConfigureAwait(false))
            {
                Task? existingTask;
                // Without a pending operation the load starts at once; otherwise it is chained, so
                // it sees the result of any earlier save to the same point.
                if (!_tileOperations.TryGetValue(tilePoint, out existingTask))
                {
                    thisTask = LoadTileAsync(tilePoint, ctsToken);
                }
                else
                {
                    // ContinueWith runs after the earlier task completes whether that task
                    // succeeded, faulted or was cancelled, so one failure does not block later
                    // operations on the point.
                    thisTask = existingTask.ContinueWith(_ => LoadTileAsync(tilePoint, ctsToken)).Unwrap();
                }

                _tileOperations[tilePoint] = thisTask;
            }

            // WaitAsync only stops this caller's wait when cancelled; the chained load itself may
            // keep running.
            var tile = await thisTask.WaitAsync(ctsToken).ConfigureAwait(false);

            using (await _tileLock.LockAsync(ctsToken).ConfigureAwait(false))
            {
                // The entry is removed only if it is still this task; if a newer operation was
                // chained on meanwhile, it stays for later callers to chain onto.
                if (_tileOperations.TryGetValue(tilePoint, out var existingTask) && existingTask == thisTask)
                {
                    _tileOperations.Remove(tilePoint);
                }
            }

            return tile;
        });
    }

    public Task<TileMetadata?> GetTileMetadataAsync(IntPoint tilePoint)
    {
        return Task.Run(async () =>
        {
            ThrowIfClosed();

            using var _ = await _metadataLock.LockAsync().ConfigureAwait(false);
            var metadata = await GetMetadata(GetMetadataFileKey(tilePoint)).ConfigureAwait(false);
            // Returns null when the tile has no entry in its metadata file.
            return metadata.TryGetValue(tilePoint, out var t) ? t : null;
        });
    }

    public Task SetTileMetadataAsync(IntPoint tilePoint, TileMetadata? metadata)
    {
        return Task.Run(async () =>
        {
            ThrowIfClosed();

            using var _ = await _metadataLock.LockAsync().ConfigureAwait(false);
            // Changes only the cached dictionary; the file on disk is rewritten on FlushMetadata
            // or when the entry is evicted in TrimCache.
            var metadataDictionary = await GetMetadata(GetMetadataFileKey(tilePoint)).ConfigureAwait(false);
            if (metadata == null)
            {
                metadataDictionary.Remove(tilePoint);
            }
            else
            {
                metadataDictionary[tilePoint] = metadata;
            }
        });
    }

    public Task RemoveTileAsync(IntPoint tilePoint)
    {
        return Task.Run(async () =>
        {
            ThrowIfClosed();

            using var _ = await _tileLock.LockAsync().ConfigureAwait(false);
            var tileFileName = GetTileFileName(tilePoint);
            if (File.Exists(tileFileName))
            {
                File.Delete(tileFileName);
            }
        });
    }

    public Task UpdateOrAddTileAsync(IntPoint tilePoint, TTile tile, CancellationToken ctsToken)
    {
        return Task.Run(async () =>
        {
            ThrowIfClosed();

            ctsToken.ThrowIfCancellationRequested();

            Task thisTask;
            using (await _tileLock.LockAsync(ctsToken).ConfigureAwait(false))
            {
                // Keys on tile.TileLocation rather than the tilePoint argument, so chaining and
                // the file written follow the tile's own location.
                if (!_tileOperations.TryGetValue(tile.TileLocation, out var existingTask))
                {
                    thisTask = SaveTileAsync(tile, ctsToken);
                }
                else
                {
                    thisTask = existingTask.ContinueWith(_ => SaveTileAsync(tile, ctsToken)).Unwrap();
                }

                _tileOperations[tile.TileLocation] = thisTask;
            }

            await thisTask.ConfigureAwait(false);

            using (await _tileLock.LockAsync(ctsToken).ConfigureAwait(false))
            {
                if (_tileOperations.TryGetValue(tile.TileLocation, out var existingTask) && existingTask == thisTask)
                {
                    _tileOperations.Remove(tile.TileLocation);
                }
            }
        }, ctsToken);
    }


    protected virtual string GetTileFileName(IntPoint tilePoint)
    {
        var tileX = tilePoint.X;
        var tileZ = tilePoint.Z;

        // Groups tiles into folders of 10 by 10 using floor division, so negative coordinates
        // round down: X = 25 gives 2 and X = -3 gives -1.
        var rx = (int)Math.Floor(tilePoint.X / 10.0);
        var rz = (int)Math.Floor(tilePoint.Z / 10.0);

        var extension = Extension;
        
        return Path.Combine(RootPath, rx.ToString(CultureInfo.InvariantCulture), rz.ToString(CultureInfo.InvariantCulture), string.Create(CultureInfo.InvariantCulture, $"tile.{tileX}.{tileZ}{extension}"));
    }

    protected virtual string GetMetadataFileName(IntPoint fileKey)
    {
        var folder = Path.Combine(RootPath, "metadata");
        var fileName = string.Create(CultureInfo.InvariantCulture, $"k.{fileKey.X}.{fileKey.Z}");
        return Path.Combine(folder, fileName + ".csv");
    }

    
    private Task SaveMetadata(IntPoint fileKey, Dictionary<IntPoint, TileMetadata> metadata)
    {
        return Task.Run(async () =>
        {
            var metadataFileName = GetMetadataFileName(fileKey);
            var folder = Path.GetDirectoryName(metadataFileName);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder!);
            }
            // Writes one line per tile as X,Z,VersionHash,SourceVersionHash and replaces the whole
            // file.
            await File.WriteAllLinesAsync(metadataFileName, metadata.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.Key.X},{p.Key.Z},{p.Value.VersionHash},{p.Value.SourceVersionHash}"))).ConfigureAwait(false);
        });
    }


    /// <summary>
    /// Callers hold _metadataLock, because this method changes both cache collections without
    /// locking.
    /// </summary>
    private Task<Dictionary<IntPoint, TileMetadata>> GetMetadata(IntPoint fileKey)
    {
        return Task.Run(async () =>
        {
            if (_metadataCacheIndex.TryGetValue(fileKey, out var metadata))
            {
                // Ensure its last in the queue
                _metadataCacheEntries.Add(metadata);
                _metadataCacheEntries.Remove(metadata);
                return metadata;
            }

            // A missing file gives an empty dictionary, which is still cached so that new metadata
            // can be added to it.
            metadata = await LoadMetadata(fileKey).ConfigureAwait(false) ?? new Dictionary<IntPoint, TileMetadata>();
            _metadataCacheIndex.Add(fileKey, metadata);
            _metadataCacheEntries.Add(metadata);
            await TrimCache().ConfigureAwait(false);
            return metadata;
        });
    }

    private async Task TrimCache()
    {
        // Once the cache passes MaxCacheSize, it is trimmed back to TrimCacheSize: with 33
        // entries, the 9 least recently used are removed, leaving 24.
        if (_metadataCacheEntries.Count > MaxCacheSize)
        {
            var removeCount = _metadataCacheEntries.Count - TrimCacheSize;
            foreach (var item in _metadataCacheEntries.Take(removeCount))
            {
                // Finds the key by comparing dictionary references, because the entries list holds
                // only the values.
                var entry = _metadataCacheIndex.First(p => p.Value == item);
                _metadataCacheIndex.Remove(entry.Key);
                // Each evicted file is saved before it is dropped, so changes held only in the
                // cache are kept.
                await SaveMetadata(entry.Key, entry.Value).ConfigureAwait(false);
            }

            // Batch remove
            _metadataCacheEntries.RemoveRange(0, removeCount);
        }
    }
    private Task<Dictionary<IntPoint, TileMetadata>?> LoadMetadata(IntPoint fileKey)
    {
        return Task.Run(async () =>
        {
            var metadataFileName = GetMetadataFileName(fileKey);
            if (!File.Exists(metadataFileName))
            {
                return null;
            }

            var currentLines = await File.ReadAllLinesAsync(metadataFileName).ConfigureAwait(false);
            var metadata = new Dictionary<IntPoint, TileMetadata>();
            foreach (var currentLine in currentLines)
            {
                if (!string.IsNullOrEmpty(currentLine))
                {
                    var currentLineValues = currentLine.Split(',');
                    // Lines that do not split into exactly four comma-separated fields are
                    // skipped; a repeated X,Z pair keeps the last line's values.
                    if (currentLineValues.Length == 4)
                    {
                        metadata[new IntPoint(int.Parse(currentLineValues[0], CultureInfo.InvariantCulture), int.Parse(currentLineValues[1], CultureInfo.InvariantCulture))] = new TileMetadata
                        {
                            VersionHash = currentLineValues[2],
                            SourceVersionHash = currentLineValues[3]
                        };
                    }
                }
            }

            return metadata;
        });
    }

    private IntPoint GetMetadataFileKey(IntPoint tilePoint)
    {
        return tilePoint.ScaleBy(-5);
    }

    
    private Task<TTile?> LoadTileAsync(IntPoint tilePoint, CancellationToken ctsToken)
    {
        return Task.Run(async () =>
        {
            var tileFileName = GetTileFileName(tilePoint);
            if (!File.Exists(tileFileName))
            {
                // A missing file gives a null tile rather than an exception.
                return null;
            }

            // FileShare.None keeps other handles off the file while it is being read.
            var fileStream = new FileStream(tileFileName, FileMode.Open, FileAccess.Read, FileShare.None, 4096, true);
            await using var _ = fileStream.ConfigureAwait(false);
            return await TileSerializer.DeserializeTileAsync(fileStream, tilePoint, TileSize).ConfigureAwait(false);
        }, ctsToken);
    }

    private Task SaveTileAsync(TTile tile, CancellationToken ctsToken)
    {
        return Task.Run(async () =>
        {
            var tileFileName = GetTileFileName(tile.TileLocation);

            var directory = Path.GetDirectoryName(tileFileName);
            // Creates the grouping folder from GetTileFileName the first time a tile in that group
            // is saved.
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // FileMode.Create truncates any existing file, so the serialized tile replaces the old
            // content completely.
            var fileStream = new FileStream(tileFileName, FileMode.Create, FileAccess.Write, FileShare.None, 4096, true);
            await using var _ = fileStream.ConfigureAwait(false);
            await TileSerializer.SerializeTileAsync(tile, fileStream, null).ConfigureAwait(false);
        }, ctsToken);
    }
}
