/*
 * Disposable chunk contract: location, vertical bounds, sections, biome and tint lookups by
 * chunk-relative coordinates, and distinct block-state and biome indexes written into a
 * caller-supplied buffer writer.
 */
using System.Buffers;
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldChunk : IDisposable
{
    ChunkPoint Location { get; }

    short MaxY { get; }

    short MinY { get; }

    ArraySegment<IWorldChunkSection> Sections { get; }

    bool HasBiomes { get; }

    IWorldChunkSection? GetSection(int sectionY);

    int? GetBiomeIndex(int relX, int relZ, int y);

    void GetDistinctBlockStates(IBufferWriter<int> writer);

    void GetDistinctBiomes(IBufferWriter<int> writer);

    uint GetTint(int relX, int relZ);
    long? InhabitedTime { get; }
}
