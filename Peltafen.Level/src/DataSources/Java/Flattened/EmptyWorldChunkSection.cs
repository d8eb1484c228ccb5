/*
 * Stands in for a section with no data: light is 0, block state and biome are null, there is no
 * palette, and distinct-value queries write nothing. Instances are cached by section Y, so Create
 * returns one shared object per Y and Dispose does nothing.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.DataSources.Java.Flattened;

public class EmptyWorldChunkSection : IWorldChunkSection
{
    private static readonly ConcurrentDictionary<int, EmptyWorldChunkSection> _cache = new();
    public void Dispose() {}
    public int SectionY { get; }
    public byte GetBlockLight(int relX, int relZ, int relY)
    {
        return 0;
    }

    public int? GetBlockStateIndex(int relX, int relZ, int relY)
    {
        return default;
    }
    
    public bool HasBiomes => false;

    public bool HasBlockPalette => false;

    private EmptyWorldChunkSection(int sectionY)
    {
        SectionY = sectionY;
    }
    
    public Span<int> GetBlockPalette() 
        => Span<int>.Empty; // not used, using abstract palettes
    
    public int? GetBiomeIndex(int relX, int relZ, int relY)
    {
        return default;
    }

    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
    }

    public void GetDistinctBiomes(IBufferWriter<int> writer)
    {
    }
    
    public static IWorldChunkSection Create(FlattenedSectionData sectionData)
    {
        int sectionY = sectionData.Y;

        // Under contention GetOrAdd may run the factory more than once, but only one instance per
        // Y is stored and returned.
        return _cache.GetOrAdd(sectionY, i => new EmptyWorldChunkSection(i));
    }
}
