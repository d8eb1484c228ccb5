/*
 * Keeps one long per chunk over ChunkRect in row-major order. ProcessChunk stores each chunk's
 * InhabitedTime, and GetValue reads it back by the same index. The array is rented in the
 * constructor and returned in Dispose.
 */
using Peltafen.Allocation;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain.Highlight.DataSources;

public class InhabitedTimeDataSource : IHighlightChunkInt64DataSource
{
    public const string Id = "InhabitedTime";

    private readonly long[] _data;
    
    public InhabitedTimeDataSource(ChunkRect chunkRect)
    {
        ChunkRect = chunkRect;
        // Holds one entry per chunk, and all of them are zeroed, so a chunk never processed reads
        // as 0.
        var size = ChunkRect.Width * ChunkRect.Height;
        _data = Allocator<long>.Shared.Rent(size);
        _data.AsSpan(0, size).Fill(0);
    }
    
    
    private int GetIndex(ChunkPoint chunkPoint)
    {
        // With Left -2, Top 4 and Width 5, the chunk (1,6) maps to 2*5+3 = 13.
        var x = chunkPoint.Left - ChunkRect.Left;
        var index = (chunkPoint.Top - ChunkRect.Top) * ChunkRect.Width + x;
        return index;
    }
    
    public void Dispose()
    {
        Allocator<long>.Shared.Return(_data, false);
    }

    public void ProcessChunk(ChunkPoint chunkPoint, Level.Abstractions.DataSources.IWorldChunk chunk)
    {
        var index = GetIndex(chunkPoint);
        // A chunk without the value is stored as 0.
        _data[index] = chunk.InhabitedTime ?? 0;
    }

    public ChunkRect ChunkRect { get; }

    public long GetValue(ChunkPoint chunkPoint)
    {
        var index = GetIndex(chunkPoint);
        return _data[index];
    }
}
