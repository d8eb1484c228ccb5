/*
 * Tracks which region files exist in a folder, keyed by region coordinate, and opens them on
 * demand. RefreshAsync scans the folder and brings the key set into line with it, and on Windows a
 * file watcher also updates the keys on create, change, delete and rename. Each key maps to
 * metadata that stays null until asked for and is reset to null when the file changes. After every
 * change the bounding rectangle is recomputed and RegionsChanged fires on a worker task. GetRegion
 * passes a read-only region file to the caller's factory, and GetChunkNbt uses it to read and
 * deserialize one chunk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.FileFormats.Java;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorldRegionProvider<T> : IJavaRegionProvider<T>
    where T : class
{
    private readonly FileSystemWatcher _watcher;
    private readonly Func<IReadOnlyRegionFile, T> _createRegion;
    private readonly Signal<IJavaRegionProvider<T>> _regionsChanged = new Signal<IJavaRegionProvider<T>>();

    /// <summary>
    /// A null value marks a known region whose metadata has not been computed yet or has been
    /// invalidated.
    /// </summary>
    private readonly ConcurrentDictionary<RegionPoint, RegionMetadata> _regions =
        new ConcurrentDictionary<RegionPoint, RegionMetadata>();
    
    public JavaWorldRegionProvider(JavaWorld world, string regionsPath,
        IWorldRegistry registry,
        Func<IReadOnlyRegionFile, T> createRegion)
    {
        RegionsPath = regionsPath;
        _createRegion = createRegion;
        RegionsChanged = _regionsChanged.AsObservable();
        // If the folder exists, ".mcr" is used only when it holds .mcr files and no .mca files. In
        // every other case, including a missing folder, ".mca" is used.
        RegionFolder = new RegionFolder(regionsPath,
            Directory.Exists(regionsPath) 
                ? Directory.EnumerateFiles(regionsPath,"*.mca").Any() || !Directory.EnumerateFiles(regionsPath,"*.mcr").Any() ? ".mca" : ".mcr"
                : ".mca");
        
        // Outside Windows, or when the folder is missing, no watcher is created and changes are
        // picked up only by RefreshAsync.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            if (Directory.Exists(regionsPath))
            {
                _watcher = new FileSystemWatcher(regionsPath);
                _watcher.NotifyFilter =
                    NotifyFilters.CreationTime | NotifyFilters.LastWrite | NotifyFilters.FileName;

                _watcher.Changed += (sender, args) =>
                {
                    RegionFileChanged(args.Name);
                };
                _watcher.Created += (sender, args) =>
                {
                    RegionFileCreated(args.Name);
                };
                _watcher.Deleted += (sender, args) =>
                {
                    RegionFileDeleted(args.Name);
                };
                _watcher.Renamed += (sender, args) =>
                {
                    // A file renamed within the folder drops its old region before the new one is
                    // added. A file moved in from elsewhere is only added.
                    if (Path.GetDirectoryName(args.OldFullPath) == RegionFolder.Path)
                    {
                        RegionFileDeleted(args.OldName);
                    }

                    RegionFileCreated(args.Name);
                };
                _watcher.Filter = $"*{RegionFolder.FileExtension}";
                _watcher.IncludeSubdirectories = false;
                _watcher.EnableRaisingEvents = true;
            }
    }

    public RegionFolder RegionFolder { get; }
    public IObservable<IJavaRegionProvider<T>> RegionsChanged { get; }
    public string RegionsPath { get; }
    public RegionRect BoundsRegionRect { get; private set; }

    public async ValueTask DisposeAsync()
    {
        // The watcher is null when none was created.
        if (_watcher != null)
            await SafeDispose(_watcher).ConfigureAwait(false);
        await SafeDispose(_regionsChanged).ConfigureAwait(false);
    }

    public async Task<RootTag> GetChunkNbt(ChunkPoint c, CancellationToken ctsToken)
    {
        // A missing region, or a factory result that is not a JavaWorldRegion, gives a default
        // (null) tag.
        if (await GetRegion(c.ToRegionPoint(WorldMetrics.Minecraft), ctsToken).ConfigureAwait(false) is not JavaWorldRegion region) 
            return default;

        try
        {
            using IArrayPoolMemoryOwner<byte>? array = await region.RegionFile.GetChunkAsync(c).ConfigureAwait(false);
            // A chunk absent from the file yields a null buffer and so a default tag. The buffer
            // is released before the region is disposed.
            return array is null ? default : NbtConvert.Deserialize(array.Memory, BinaryNbtFormat.BinaryNbt);
        }
        finally
        {
            // The region is disposed even when reading or deserializing throws.
            region.Dispose();
        }
    }

    public string GetRegionFileName(RegionPoint region)
    {
        return HasRegion(region) 
            ? RegionFolder.GetRegionFileName(region) 
            : null;
    }

    public async Task RefreshAsync(CancellationToken ctsToken, IProgressHandler progressHandler = null)
    {
        await Task.Run(() =>
        {
            int counter = 0; 
            // Cancellation is checked and progress reported once per region found.
            HashSet<RegionPoint> regionsFound = RegionFolder.EnumRegions(ctsToken).Select(s =>
            {
                ctsToken.ThrowIfCancellationRequested();
                progressHandler?.ProgressText($"{++counter} regions found");
                return s;
            }).ToHashSet();

            // New regions start with null metadata, while regions already known keep theirs.
            foreach (RegionPoint newRegion in regionsFound.Where(r => !_regions.ContainsKey(r)))
                _regions.TryAdd(newRegion, null);

            foreach (RegionPoint removeRegion in _regions.Keys.Where(r => !regionsFound.Contains(r)))
                _regions.TryRemove(removeRegion, out _);
        }).ConfigureAwait(false);
        // Listeners are notified after every refresh, whether or not the set changed.
        OnRegionsChanged();
    }

    public async Task<T?> GetRegion(RegionPoint regionPoint, CancellationToken ctsToken)
    {
        if (!HasRegion(regionPoint)) 
            return default;
        
        string regionFileName = RegionFolder.GetRegionFileName(regionPoint);
        // A zero-length file counts as having no region.
        if (new FileInfo(regionFileName).Length == 0) // skip empty files
            return default;
        
        ReadOnlyRegionFile regionFile = new ReadOnlyRegionFile(regionPoint, regionFileName);
        return _createRegion(regionFile);
    }

    public byte[] GetRegionHash(RegionPoint regionPoint)
    {
        RegionMetadata regionMetadata = GetRegionMetadata(regionPoint);
        return regionMetadata?.Hash;
    }

    public IEnumerable<RegionPoint> GetRegions()
    {
        return _regions.Keys;
    }

    public IEnumerable<RegionPoint> GetRegions(RegionRect regionRect)
    {
        // This picks the cheaper loop. For a 100x100 rectangle (10000 cells) with 50 known regions
        // it filters the 50 keys. Otherwise it checks each cell. The cast to double keeps Width *
        // Height from overflowing.
        if ((double)regionRect.Width * regionRect.Height > _regions.Count)
            return _regions.Keys.Where(regionRect.Contains);
        
        return regionRect.EnumRegionsZx().Where(r => _regions.ContainsKey(r));
    }

    public IReadOnlyDictionary<RegionPoint, byte[]> GetRegionsWithHash()
    {
        // Metadata is computed here for any region that lacks it. An empty array appears only when
        // the region is no longer known.
        return _regions.ToDictionary(p => p.Key, p => GetRegionMetadata(p.Key)?.Hash ?? Array.Empty<byte>());
    }

    public bool HasRegion(RegionPoint regionPoint)
    {
        return _regions.ContainsKey(regionPoint);
    }

    public bool HasRegions(RegionRect regionRect)
    {
        // The bounds checks settle most queries without touching the map.
        if (!regionRect.IntersectsWith(BoundsRegionRect))
            return false; // early short-circuit by bounds
        
        if (regionRect.Contains(BoundsRegionRect))
            return true; // early contains by bounds
        
        if ((double)regionRect.Width * regionRect.Height > _regions.Count)
            return _regions.Keys.Any(regionRect.Contains);
        
        return regionRect.EnumRegionsZx().Any(r => _regions.ContainsKey(r));
    }
    
    private RegionMetadata GetRegionMetadata(RegionPoint regionPoint)
    {
        if (!_regions.TryGetValue(regionPoint, out RegionMetadata regionMetadata)) 
            return null;
        // Metadata is filled on first request and cached until a change notice resets it.
        if (regionMetadata == null)
        {
            string regionFileName = GetRegionFileName(regionPoint);
            if (regionFileName == null) 
                return null;
            
            FileInfo regionFileInfo = new FileInfo(regionFileName);
            regionMetadata = new RegionMetadata
            {
                Timestamp = regionFileInfo.LastWriteTime,
                FileSize = (int) regionFileInfo.Length,
                Hash = SHA256.HashData(BitConverter.GetBytes(regionFileInfo.LastWriteTime.ToBinary()))
            };
            _regions[regionPoint] = regionMetadata;
        }
        return regionMetadata;
    }

    private void OnRegionsChanged()
    {
        // Bounds are updated before listeners run. OnNext is queued on a task so subscribers run
        // on neither the caller's thread nor the watcher's.
        BoundsRegionRect = RegionRect.BoundsRectOf(_regions.Keys);
        Task.Run(() => _regionsChanged.OnNext(this));
    }

    private void RegionFileChanged(string name)
    {
        if (name == null)
            return;
            
        if (RegionFolder.TryParseRegionFileName(name, out RegionPoint regionPoint))
        {
            // Setting null drops the cached metadata. The indexer also adds a region not seen
            // before.
            _regions[regionPoint] = null;
            OnRegionsChanged();
        }
    }
        
    private void RegionFileCreated(string argsName)
    {
        if (argsName == null)
            return;

        if (RegionFolder.TryParseRegionFileName(argsName, out RegionPoint regionPoint)
            && _regions.TryAdd(regionPoint, null))
        {
            OnRegionsChanged();
        }
    }
        
    private void RegionFileDeleted(string argsName)
    {
        if (argsName == null)
            return;
            
        if (RegionFolder.TryParseRegionFileName(argsName, out RegionPoint regionPoint)
            && _regions.TryRemove(regionPoint, out _))
        {
            OnRegionsChanged();
        }
    }

    internal static async ValueTask SafeDispose(IDisposable resource)
    {
        // An asynchronous dispose is used when the resource offers one.
        if (resource is IAsyncDisposable asyncDisposable)
            await asyncDisposable.DisposeAsync().ConfigureAwait(false);
        else
            resource.Dispose();
    }
}

/// <summary>
/// Cached facts about one region file, filled lazily by the provider.
/// </summary>
public class RegionMetadata
{
    public DateTime Timestamp { get; set; }
    public int FileSize { get; set; }
    public byte[] Hash { get; set; }
}
