using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommunityToolkit.HighPerformance;
using ICSharpCode.SharpZipLib.Core;
using Microsoft.Extensions.ObjectPool;
using Serilog;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.Registry;
using Peltafen.Level.Registry.Biomes;
using Peltafen.Minecraft.BitPackedArray;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt;
using ChunkPoint = Peltafen.Geometry.ChunkPoint;

namespace Peltafen.Level.DataSources.Hytale;

/// <summary>
/// Pooled: Create takes an instance from the pool, and Dispose returns its buffers and puts it
/// back. Do not keep a reference after Dispose, because the same instance can be handed out again.
/// </summary>
public class HytaleChunkData : IDisposable
{
    private static ObjectPool<HytaleChunkData> Pool { get; } = new DefaultObjectPool<HytaleChunkData>(new DefaultPooledObjectPolicy<HytaleChunkData>());

    /// <summary>
    /// 0 while in use, 1 once disposed. Interlocked.Exchange makes sure only one Dispose does the
    /// work.
    /// </summary>
    private int _isDisposed;

    /// <summary>
    /// The location of this chunk in the world.
    /// </summary>
    public ChunkPoint Location { get; set; }

    /// <summary>
    /// Per-column biome blocks, reached through BiomeIndex offsets. Each block is a big-endian
    /// count N, then N ascending Y values, then N indices into BiomePaletteMap.
    /// </summary>
    public ArraySegment<byte>? Biomes;

    public ArraySegment<int>? BiomeIndex;

    public ArraySegment<int>? BiomePalette;

    public ArraySegment<int>? BiomePaletteMap;

    public ArraySegment<uint>? TintPalette;

    public ArraySegment<byte>? TintData;

    public bool HasBiomes => BiomePalette is { Count: > 0 };

    public ArraySegment<HytaleSectionData> Sections;

    public static HytaleChunkData Create()
    {
        var chunkData = Pool.Get();
        // A pooled instance that was disposed comes back with its flag set, so it is reset before
        // use.
        if (chunkData._isDisposed != 0)
        {
            chunkData.Recycle();
        }

        return chunkData;
    }

    public IEnumerable<int> GetDistinctBiomes()
    {
        // With no palette, nothing is yielded.
        if (BiomePalette is null)
        {
            yield break;
        }

        for (var i = 0; i < BiomePalette.Value.Count; i++)
        {
            yield return BiomePalette.Value[i];
        }
    }

    /// <summary>
    /// The column index is relZ * BlocksPerChunk + relX. With 32 blocks per side, column (5, 2) is
    /// 2 * 32 + 5 = 69.
    /// </summary>
    public int GetBiomeNumber(int relX, int relZ, int y)
    {
        if (Biomes is null)
        {
            throw new InvalidOperationException("Biomes is null");
        }

        //Get the zindex for X,Z and follow the offset
        var zIndexOffset = (relZ * WorldMetrics.Hytale.BlocksPerChunk) + relX;
        var offset = BiomeIndex!.Value[zIndexOffset];

        var sectionReader = new SequenceReader<byte>(new ReadOnlySequence<byte>(Biomes.Value.Array!, offset, Biomes.Value.Count - offset));

        //The first int is how many different y slices there are, so read that
        var numberOfSlices = sectionReader.ReadInt32BE();

        //we want to do a binary search of the Y slices, that are sorted ascending
        var sectionSequenceReader = new SequenceReader<byte>(sectionReader.UnreadSequence);

        // Lower-bound search for the first slice whose Y is at least y. For Y values [0, 64, 128],
        // y = 70 gives 2 and y = 64 gives 1.
        var low = 0;
        var high = numberOfSlices - 1;
        // The index for slice k sits (N + k) * 4 bytes after the count, just past the N Y values.
        // For N = 3 and k = 2, that is 20 bytes.
        var sectionIndex = numberOfSlices;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (BinaryPrimitives.ReadInt32BigEndian(sectionReader.UnreadSpan.Slice(mid * 4, 4)) < y)
            {
                low = mid + 1;
            }
            else
            {
                sectionIndex = mid;
                high = mid - 1;
            }
        }

        //Advance the sequence reader to the z index for the biome number
        sectionSequenceReader.Advance(((numberOfSlices + sectionIndex) * 4));

        //Read the index for this y location
        var zIndex = sectionSequenceReader.ReadInt32BE();

        //Map this to the internal palette index
        var paletteIndex = BiomePaletteMap!.Value[zIndex];

        //Map the internal id to the Registry ID
        return BiomePalette.Value[paletteIndex];
    }

    private void Recycle()
    {
        // Only the location and the flag are reset, because Dispose already returned and cleared
        // the buffers.
        Location = default;
        _isDisposed = 0;
    }

    public void Dispose()
    {
        // A second Dispose returns early, so buffers and the instance are never returned twice.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        // The sections are disposed before their array goes back to the allocator.
        if (Sections.Array != null)
        {
            for (var i = 0; i < Sections.Count; i++)
            {
                Sections[i]?.Dispose();
            }

            Allocator<HytaleSectionData>.Shared.Return(Sections.Array, true);
            Sections = default;
        }

        Biomes?.Return(false);
        BiomeIndex?.Return(false);
        BiomePalette?.Return(false);
        BiomePaletteMap?.Return(false);
        TintData?.Return(false);
        TintPalette?.Return(false);

        // Clearing the fields makes HasBiomes false and keeps a reused instance from returning
        // these buffers again.
        Biomes = null;
        BiomeIndex = null;
        BiomePalette = null;
        BiomePaletteMap = null;
        TintData = null;
        TintPalette = null;

        // The instance goes back to the pool last, after every field has been released.
        Pool.Return(this);
    }

    /// <summary>
    /// Gets a section by Y coordinate, leveraging contiguous section ordering.
    /// Sections are organized in ChunkY->SectionY hierarchy, so we can calculate
    /// the index directly if we know the base Y coordinate.
    /// </summary>
    /// <param name="y">The Y coordinate to look up</param>
    /// <returns>The HytaleSectionData for the specified Y, or null if not found</returns>
    public HytaleSectionData? GetSectionByY(int y)
    {
        if (Sections == null || Sections.Count == 0)
        {
            return null;
        }

        // Calculate the section Y for the given Y
        var sectionY = WorldMetrics.Hytale.GetSection(y);

        // Get the base Y from the first section (assuming contiguous arrangement)
        // This should always be the case for Hytale chunks
        var firstSectionY = Sections[0].Y;
        // This relies on the sections being contiguous and ascending. If the first section Y is -2
        // and the target section Y is 3, the index is 5.
        var relativeIndex = sectionY - firstSectionY;

        //Remember, its contiguous, so we just get the section at the index.
        if (relativeIndex < 0 || relativeIndex >= Sections.Count)
        {
            // A Y outside the stored sections gives null.
            return null;
        }

        return Sections[relativeIndex];
    }
}
