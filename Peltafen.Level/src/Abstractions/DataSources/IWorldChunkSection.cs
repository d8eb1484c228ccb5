using System.Buffers;

namespace Peltafen.Level.Abstractions.DataSources;

public interface IWorldChunkSection : IDisposable
{
    /// <summary>
    /// Chunk-relative vertical coordinate that the first layer of 16 blocks is aligned to.
    /// Can be negative.
    /// </summary>
    int SectionY { get; }

    /// <summary>
    /// Arguments are section-relative (0..15 each) and come in x, z, y order, not x, y, z. Swapping
    /// them reads the wrong block.
    /// </summary>
    byte GetBlockLight(int relX, int relZ, int relY);

    /// <summary>
    /// Gets the block state at the specified coordinates, relative to the chunk section. (0..15).
    /// </summary>
    int? GetBlockStateIndex(int relX, int relZ, int relY);

    /// <summary>
    /// HasBiomes and HasBlockPalette say whether GetBiomeIndex and GetBlockPalette have data to
    /// return.
    /// </summary>
    bool HasBiomes { get; }

    bool HasBlockPalette { get; }

    /// <summary>
    /// Gets the block palette, a list of block state indexes in the section.
    /// </summary>
    Span<int> GetBlockPalette();

    /// <summary>
    /// Gets the biome index for the section. Will return null if there's no biome information for this section.
    /// </summary>
    int? GetBiomeIndex(int relX, int relZ, int relY);

    /// <summary>
    /// Scans the section and gets the distinct list of block states.
    /// Useful to just pre-load blocks in this section into registries.
    /// </summary>
    void GetDistinctBlockStates(IBufferWriter<int> writer);

    /// <summary>
    /// Writes each distinct biome index of the section into the writer.
    /// </summary>
    void GetDistinctBiomes(IBufferWriter<int> writer);
}
