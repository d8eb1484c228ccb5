/*
 * Looks up blocks, biomes and tints around a center chunk and section, using a 3×3 chunk grid and
 * a 3×3×3 section grid that Update swaps in. Coordinates are world block positions given in (x, z,
 * y) order and are converted through WorldMetrics. Anything more than one step from the center, or
 * not present, yields null, or 0 for tints.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public class SectionWithNeighbors(WorldMetrics metrics)
{
    /// <summary>
    /// The arrays are kept by reference, not copied. They must follow GetSection's index layout and
    /// hold at least 9 chunks and 27 sections.
    /// </summary>
    public void Update(
        ChunkPoint chunkPoint,
        int sectionY,
        IWorldChunk?[] chunks,
        IWorldChunkSection?[] sections)
    {
        ChunkPoint = chunkPoint;
        SectionY = sectionY;
        Chunks = chunks;
        Sections = sections;
    }

    public IWorldChunkSection?[] Sections { get; private set; } = new IWorldChunkSection[27];

    public IWorldChunk?[] Chunks { get; private set; } = new IWorldChunk[9];

    /// <summary>
    /// Until Update is called, lookups only reach the default all-null arrays, so they return null.
    /// </summary>
    public ChunkPoint ChunkPoint { get; private set; } = new(int.MinValue, int.MinValue);

    public int SectionY { get; private set; } = int.MinValue;

    public WorldMetrics Metrics { get; } = metrics;

    public int? GetBlockStateIndex(int x, int z, int y)
    {
        var section = GetSection(x, z, y).Item2;
        var relative = new BlockPoint(x, z).ToChunkRelative(Metrics);
        var yRelative = Metrics.GetSectionRelativeBlockY(y);
        if (section is null)
        {
            return default;
        }

        return section.GetBlockStateIndex(relative.X, relative.Z, yRelative);
    }

    public (IWorldChunk?, IWorldChunkSection?) GetSection(int x, int z, int y)
    {
        var chunkPoint = new BlockPoint(x, z).ToChunkPoint(Metrics);
        var sectionY = Metrics.GetSection(y);
        return GetSection(chunkPoint, sectionY);
    }

    public (IWorldChunk?, IWorldChunkSection?) GetSection(ChunkPoint chunkPoint, int sectionY)
    {
        var dx = chunkPoint.X - ChunkPoint.X;
        if (dx is < -1 or > 1)
        {
            return (null, null);
        }

        var dz = chunkPoint.Z - ChunkPoint.Z;
        if (dz is < -1 or > 1)
        {
            return (null, null);
        }

        var dy = sectionY - SectionY;
        if (dy is < -1 or > 1)
        {
            return (null, null);
        }

        // Offsets become indices from 0 to 2, with x first, then z, then y. For dx = 1, dz = -1,
        // dy = 0 the indices are 2, 0, 1, which gives chunk slot 6 and section slot 19.
        var xIndex = dx + 1;
        var zIndex = dz + 1;
        var yIndex = dy + 1;
        var chunk = Chunks[xIndex * 3 + zIndex];
        var chunkSection = Sections[((xIndex * 3) + zIndex) * 3 + yIndex];
        return (chunk, chunkSection);
    }

    public IWorldChunk? GetChunk(ChunkPoint chunkPoint)
    {
        var dx = chunkPoint.X - ChunkPoint.X;
        if (dx is < -1 or > 1)
        {
            return null;
        }

        var dz = chunkPoint.Z - ChunkPoint.Z;
        if (dz is < -1 or > 1)
        {
            return null;
        }

        var xIndex = dx + 1;
        var zIndex = dz + 1;
        var chunk = Chunks[(xIndex * 3) + zIndex];
        return chunk;
    }

    public int? GetBiomeIndex(int x, int z, int y)
    {
        var (chunk, _) = GetSection(x, z, y);
        if (chunk is null)
        {
            return default;
        }

        var relative = new BlockPoint(x, z).ToChunkRelative(Metrics);
        // The chunk is asked with the world y, not a section-relative y, and null is returned when
        // the chunk has no biomes.
        return chunk.HasBiomes ? chunk.GetBiomeIndex(relative.X, relative.Z, y) : null;
    }

    public uint GetTint(int x, int z)
    {
        // A tint lookup ignores y and needs only the chunk, so a missing chunk gives 0.
        var chunk = GetChunk(new BlockPoint(x, z).ToChunkPoint(Metrics));
        if (chunk is null)
        {
            return 0;
        }

        var relative = new BlockPoint(x, z).ToChunkRelative(Metrics);
        return chunk.GetTint(relative.X, relative.Z);
    }
}
