using Peltafen.Geometry;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IJavaRegionProvider<T> : IRegionProvider<T>
    where T : class
{
    string RegionsPath { get; }
    /// <summary>
    /// Builds the file name for a region; RegionsPath holds the folder.
    /// </summary>
    string GetRegionFileName(RegionPoint location);

    /// <summary>
    /// Gets fired when changes happened in the Regions folder.
    /// </summary>
    IObservable<IJavaRegionProvider<T>> RegionsChanged { get; }

    /// <summary>
    /// Removes regions from cache, so that they can be re-read from the filesystem.
    /// Should be called when the regions folder gets invalidated from the outside.
    /// </summary>
    Task RefreshAsync(CancellationToken ctsToken, IProgressHandler? progressHandler = null);

    /// <summary>
    /// Returns the raw NBT root of one chunk; the result may be null.
    /// </summary>
    Task<RootTag?> GetChunkNbt(ChunkPoint c, CancellationToken ctsToken);
}
