/*
 * Disposable provider of entity chunks for a single region location.
 */
using Peltafen.Geometry;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldEntityRegion : IChunkProvider<IWorldEntityChunk>, IDisposable
{
    RegionPoint Location { get; }
}
