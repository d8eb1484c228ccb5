/*
 * Reads one chunk from a Bedrock LevelDb and turns it into a FlattenedChunkData. LoadChunkAsync
 * fetches every entry under the chunk's key prefix. It decodes each sub-chunk block entry into a
 * section holding the packed block-state bits, copied as they are, plus a palette of block
 * registry indices. It then applies 2D biomes and then per-section 3D biomes from the same
 * entries, and returns the entries' rented arrays to the shared allocator. The name and property
 * buffers are instance fields reused by every palette entry of every call, and Dispose hands them
 * back.
 */
using System.Buffers.Binary;
using System.Text;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Minecraft.BitPackedArray;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Level.DataSources.Bedrock;

public partial class BedrockChunkExtractor : IDisposable {
    /// <summary>
    /// Receives the bytes of each palette entry's "name" tag; only the first DataLength bytes
    /// belong to the current entry.
    /// </summary>
    private byte[] _blockNameBuffer = Allocator<byte>.Shared.Rent(128);

    /// <summary>
    /// Collects the property/value pairs of one palette entry at a time; GrowPropBuffer doubles it
    /// when it fills.
    /// </summary>
    private KeyValuePair<BlockProperty, BlockPropertyValue>[]
        _propBuffer = Allocator<KeyValuePair<BlockProperty, BlockPropertyValue>>.Shared.Rent(128);

    public BedrockChunkExtractor(
        Minecraft.FileFormats.Bedrock.LevelDb.Db levelDb,
        IBlockRegistry blockRegistry,
        IBiomeRegistry biomeRegistry,
        IBiomeNumberMap biomeNumberMap) {
        LevelDb = levelDb;
        BlockRegistry = blockRegistry;
        BiomeNumberMap = biomeNumberMap;
        BiomeRegistry = biomeRegistry;
    }

    public Minecraft.FileFormats.Bedrock.LevelDb.Db LevelDb { get; }

    /// <summary>
    /// UTF-8 forms of the NBT tag names, so NameEquals can compare them against raw tag names
    /// without building strings.
    /// </summary>
    private static readonly byte[] TAG_NAME = Encoding.UTF8.GetBytes("name");
    private static readonly byte[] TAG_STATES = Encoding.UTF8.GetBytes("states");


    /// <summary>
    /// The new storage block spec formatted as little endian integer32, length <paramref name="bytesRead"/>
    /// </summary>
    private void SkipSectionBlockStorage(
        ReadOnlyMemory<byte> data,
        out int bytesRead) {
        // The block storage header keeps bits-per-block in its upper seven bits.
        var header = data.Span[0];
        var bitsPerBlock = header >> 1;

        // 2D
        if (bitsPerBlock == 0) {
            bytesRead = 1;
            return;
        }

        // A sub-chunk always has 1 << 12 = 4096 entries; for example, if 4 bits pack 8 entries per
        // int, that is 512 ints, or 2048 bytes.
        var dataLength =
            AlignedLittleEndianInt32Accessor.GetInt32ArrayLength(
                1 << 4 * 3,
                bitsPerBlock) * sizeof(int);

        // The palette count is the int32 that follows the one header byte and the packed data.
        var paletteLength = BinaryPrimitives.ReadInt32LittleEndian(
            data.Span.Slice(dataLength + 1));

        bytesRead = dataLength + 1 + sizeof(int);
        var remainder = data.Slice(dataLength + 1 + sizeof(int));

        // Rejects a negative count, or one larger than the number of bytes left, before parsing
        // any entry.
        if (paletteLength < 0 || paletteLength > remainder.Length)
            throw new InvalidDataException("Invalid block palette length.");

        // Each palette entry is a separate NBT compound; its tags are walked only so that
        // InputPosition gives its size, which moves both bytesRead and the remainder forward.
        for (var i = 0; i < paletteLength; i++) {
            using var parser = new BinaryNbtMemoryParserOwner(remainder,
                BinaryNbtFormat.Bedrock);
            var p = parser.Parser;
            p.BeginChildren();

            // parse nbt
            while (p.FetchNextSibling()) ;

            bytesRead += p.InputPosition;
            remainder = remainder.Slice(p.InputPosition);
        }
    }

    /// <summary>
    /// The new storage block spec formatted as little endian integer32, length <paramref name="bytesRead"/>
    /// </summary>
    private void LoadSectionBlockStorage(
        FlattenedSectionData section,
        ReadOnlyMemory<byte> data,
        out int bytesRead) {
        var header = data.Span[0];
        var bitsPerBlock = header >> 1;

        // These are set before the zero-bit early return, so a zero-bit section still has its
        // encoding and layout but gets no BlockStates or palette.
        section.BitsPerBlock = bitsPerBlock;
        section.BlockStateEncoding = BlockStateEncoding.AlignedLittleEndian32;
        section.BlockStateLayout = BlockStateLayout.Xzy;

        // 2D
        if (bitsPerBlock == 0) {
            bytesRead = 1;
            return;
        }

        var dataLength =
            AlignedLittleEndianInt32Accessor.GetInt32ArrayLength(
                1 << 4 * 3,
                bitsPerBlock) * sizeof(int);

        section.BlockStates =
            ArraySegmentPoolExtensions.Allocate<byte>(dataLength);

        // The packed data starts right after the header byte.
        var blocksData = data.Span.Slice(1, dataLength);
        blocksData.CopyTo(section.BlockStates.Value.Array!);

        var paletteData = data.Slice(dataLength + 1);
        var paletteLength = BinaryPrimitives.ReadInt32LittleEndian(paletteData.Span);
        // The count is checked against the bytes that follow the count field itself.
        if (paletteLength < 0 || paletteLength > paletteData.Length - sizeof(int))
            throw new InvalidDataException("Invalid block palette length.");
        section.BlockPalette = ArraySegmentPoolExtensions.Allocate<int>(paletteLength);

        bytesRead = dataLength + 1 + sizeof(int);
        var remainder = paletteData.Slice(sizeof(int));

        for (var i = 0; i < paletteLength; i++) {
            using var parser = new BinaryNbtMemoryParserOwner(remainder,
                BinaryNbtFormat.Bedrock);
            var p = parser.Parser;

            // Reset for each entry; an entry with no name tag keeps nameLength at 0 and becomes
            // air below.
            var nameLength = 0;
            var propertyCount = 0;
            p.BeginChildren();

            // parse nbt
            while (p.FetchNextSibling()) {
                if (p.NameEquals(TAG_NAME)) {
                    // Copies the name bytes into the shared buffer; DataLength tells how many of
                    // them are valid.
                    p.GetData(_blockNameBuffer);
                    nameLength = p.DataLength;
                }
                else if (p.NameEquals(TAG_STATES)) {
                    p.BeginChildren();

                    while (p.FetchNextSibling()) {
                        // Each child of "states" becomes a registry property, found by name, and a
                        // value, found by raw data and NBT type; both are added if new.
                        var prop = BlockRegistry.GetOrAddBlockProperty(
                            p.NameMemory);
                        var val = prop.GetOrAddValue(
                            p.DataMemory, p.Type,
                            BinaryNbtFormat.Bedrock);

                        if (propertyCount >= _propBuffer.Length)
                            GrowPropBuffer();

                        _propBuffer[propertyCount] = new KeyValuePair<BlockProperty,
                            BlockPropertyValue
                        >(prop, val);
                        propertyCount++;
                    }
                }
            }

            // An entry with a missing or empty name maps to the registry's air block.
            if (nameLength <= 0)
                section.BlockPalette.Value.Array![i] = BlockRegistry.Air.Index;
            else {
                // The key and property list are slices of the shared buffers, cut to this entry's
                // lengths.
                var key = new BlockKey(
                    _blockNameBuffer.AsMemory(0, nameLength)
                );
                var state = BlockRegistry.GetOrAddBlockState(key,
                    _propBuffer.AsMemory(0, propertyCount));

                section.BlockPalette.Value.Array![i] = state.Index;
            }

            // InputPosition is the number of bytes this entry's NBT used.
            bytesRead += p.InputPosition;
            remainder = remainder.Slice(p.InputPosition);
        }
    }

    private void GrowPropBuffer() {
        // Doubles capacity, for example from 128 to 256 pairs, and keeps the pairs already
        // written.
        var larger = Allocator<KeyValuePair<BlockProperty, BlockPropertyValue>>.Shared.Rent(
            _propBuffer.Length * 2);
        _propBuffer.AsSpan().CopyTo(larger);
        Allocator<KeyValuePair<BlockProperty, BlockPropertyValue>>.Shared.Return(
            _propBuffer, true);
        _propBuffer = larger;
    }

    public IBlockRegistry BlockRegistry { get; }
    public IBiomeRegistry BiomeRegistry { get; }

    public IBiomeNumberMap BiomeNumberMap { get; }
    
    public async Task<FlattenedChunkData> LoadChunkAsync(
        ChunkPoint chunkPoint, int dimensionNumber) {
        var chunk = FlattenedChunkData.Create(WorldMetrics.Minecraft);
        chunk.Location = chunkPoint;
        // Dimension 0 keys carry no dimension field, so a different set of valid key lengths is
        // passed for it.
        var key = ChunkKey.EncodePosition(chunkPoint.X, chunkPoint.Z, dimensionNumber);

        var entries = await LevelDb.EnumEntriesWithPrefixAsync(key,
            dimensionNumber == 0
                ? ChunkKey.ValidLengthsWithoutDimension
                : ChunkKey.ValidLengthsWithDimension).ConfigureAwait(false);

        using var sections = new ArrayPoolBufferWriter<FlattenedSectionData>(64);
        foreach (var entry in entries) {
            // Entries with no value are skipped.
            if (entry.Value is { } valueSegment) {
                var k = ChunkKey.Decode(entry.Key.Span);

                // Only block entries whose decoded dimension equals the requested one become
                // sections.
                if (k is { Dimension: { } d, Type: { } t }
                    && d == dimensionNumber
                    && t == ChunkKeyType.SubChunkBlocks) {
                    var section = LoadSectionBlocks(valueSegment);
                    if (section is not null) {
                        // The section's Y is the sub-chunk index taken from the key.
                        section.Y = k.Value.SubChunkIndex;

                        sections.Write(section);
                    }
                }
            }
        }

        // LoadSections is skipped when no sub-chunk was decoded.
        if (sections.WrittenCount > 0)
            chunk.LoadSections(sections);

        sections.Clear();

        // 3D biomes read chunk.Sections, so they must come after LoadSections. Because they run
        // after 2D biomes, their BiomeLayout replaces FlatZxLegacy when both kinds of entry exist.
        Load2DBiomes(chunkPoint, dimensionNumber, entries, chunk);
        Load3DBiomes(chunkPoint, dimensionNumber, entries, chunk);

        // Every value was copied into pooled segments during parsing, so the rented arrays are
        // returned only now, after all readers are done.
        foreach (var entry in entries) {
            if (entry.Value is { } valueSegment) {
                if (valueSegment.Array is not null) {
                    Allocator<byte>.Shared.Return(valueSegment.Array, false);
                }
            }
        }

        return chunk;
    }

    private bool Load3DBiomes(
        ChunkPoint chunkPoint,
        int dimensionNumber,
        Dictionary<ReadOnlyMemory<byte>, ArraySegment<byte>?> entries,
        FlattenedChunkData chunk) {
        // The first SubChunkBiomes entry found is used; its dimension is not compared with
        // dimensionNumber here.
        foreach (var entry in entries) {
            if (entry.Value is { } valueSegment) {
                var k = ChunkKey.Decode(entry.Key.Span);

                if (k is { Type: ChunkKeyType.SubChunkBiomes }) {
                    chunk.BiomeLayout = BiomeLayout.BedrockSectionPalette;
                    Load3DBiomesFromData(chunk, valueSegment, dimensionNumber);
                    return true;
                }
            }
        }

        return false;
    }

    private void Load3DBiomesFromData(
        FlattenedChunkData chunk,
        ReadOnlyMemory<byte> biomeEntryValue,
        int dimensionNumber) {
        if (chunk.Sections == null)
            return;

        var data = biomeEntryValue.Span;

        // Biome storages are read from byte 512 of the value.
        data = data.Slice(512);

        // Storages follow one another, one per Y: starting at -4 in dimension 0 and at 0 in the
        // others.
        var expectedY = dimensionNumber == 0 ? -4 : 0;
        FlattenedSectionData? previous = null;

        foreach (var section in chunk.Sections) {
            // Sections outside Y -4..19 get no biomes from this entry.
            if (section is null || section.Y < -4 || section.Y > 19)
                continue;

            // Storages for Y values that have no section are skipped. For example, with expectedY
            // -4 and a first section at Y 0, four storages are skipped. Any skipped storage except
            // 0xFF clears previous, so a later 0xFF storage is not copied from a section further
            // back.
            for (; expectedY < section.Y; expectedY++) {
                var skippedLength = GetBiomeStorageLength(data);
                if (data[0] != 0xFF)
                    previous = null;
                data = data.Slice(skippedLength);
            }

            expectedY = section.Y + 1;

            var header = data[0];
            data = data.Slice(1);

            // 0xFF repeats the storage before it; its biomes are copied from the previous loaded
            // section, or the section is left without biomes if there is none.
            if (header == 0xFF) {
                if (previous is null)
                    continue;
                CopyBiomes(previous, section);
                previous = section;
                continue;
            }

            var isPersisted = (header & 1) == 1;
            // A header with the low bit clear stops biome loading for this section and every
            // section after it.
            if (!isPersisted)
                return;

            var bitsPerBiome = header >> 1;

            // With 0 bits there is no packed data and a single palette entry, so Biomes,
            // BitsPerBiome and the accessor are left unset.
            var paletteLength = 1;

            if (bitsPerBiome > 0) {
                var dataLength =
                    AlignedLittleEndianInt32Accessor.GetInt32ArrayLength(
                        1 << 4 * 3,
                        bitsPerBiome) * sizeof(int);

                section.Biomes =
                    ArraySegmentPoolExtensions.Allocate<byte>(dataLength);

                data.Slice(0, dataLength).CopyTo(section.Biomes.Value.Array!);

                data = data.Slice(dataLength);

                paletteLength =
                    BinaryPrimitives.ReadInt32LittleEndian(data);
                data = data.Slice(4);

                // Each palette entry takes 4 bytes, so the count may not exceed the remaining
                // bytes divided by 4.
                if (paletteLength < 0 || paletteLength > data.Length / 4)
                    throw new InvalidDataException("Invalid biome palette length.");

                section.BitsPerBiome = bitsPerBiome;
                section.BiomeAccessor =
                    BitPackedArrayAccessor.AlignedLittleEndianInt32Intf[
                        bitsPerBiome];

                section.BiomeLayout = BiomeLayout.BedrockSectionPalette;
            }

            section.BiomePalette =
                ArraySegmentPoolExtensions.Allocate<int>(paletteLength);

            for (var i = 0; i < paletteLength; i++) {
                var biomePackedNumber =
                    BinaryPrimitives.ReadInt32LittleEndian(data);
                data = data.Slice(4);

                // Each stored int32 is turned into a registry biome by BiomeNumberMap.
                var biome = BiomeNumberMap.GetBiome(biomePackedNumber);

                section.BiomePalette.Value.Array![i] = biome.Index;
            }

            previous = section;
        }
    }

    /// <summary>
    /// Returns a storage's full size so it can be skipped: 1 for 0xFF, 5 for a zero-bit storage,
    /// and otherwise 1 + packed data + 4 + 4 per palette entry. For example, if 1 bit packs 32
    /// entries per int, 4096 entries take 512 bytes; with 2 palette entries that gives 1 + 512 + 4
    /// + 8 = 525.
    /// </summary>
    private static int GetBiomeStorageLength(ReadOnlySpan<byte> data) {
        var header = data[0];
        if (header == 0xFF)
            return 1;

        var bitsPerBiome = header >> 1;
        if (bitsPerBiome == 0)
            return 1 + sizeof(int);

        var dataLength =
            AlignedLittleEndianInt32Accessor.GetInt32ArrayLength(
                1 << 4 * 3,
                bitsPerBiome) * sizeof(int);
        var paletteLength =
            BinaryPrimitives.ReadInt32LittleEndian(data.Slice(1 + dataLength));
        return 1 + dataLength + sizeof(int) + paletteLength * sizeof(int);
    }

    private static void CopyBiomes(FlattenedSectionData from, FlattenedSectionData to) {
        if (from.Biomes is { } biomes) {
            // New segments are allocated, so each section owns its own biome arrays.
            to.Biomes = ArraySegmentPoolExtensions.Allocate<byte>(biomes.Count);
            biomes.AsSpan().CopyTo(to.Biomes.Value.Array!);
        }

        if (from.BiomePalette is { } palette) {
            to.BiomePalette = ArraySegmentPoolExtensions.Allocate<int>(palette.Count);
            palette.AsSpan().CopyTo(to.BiomePalette.Value.Array!);
        }

        to.BitsPerBiome = from.BitsPerBiome;
        to.BiomeAccessor = from.BiomeAccessor;
        to.BiomeLayout = from.BiomeLayout;
    }

    private bool Load2DBiomes(ChunkPoint chunkPoint, int dimensionNumber,
        Dictionary<ReadOnlyMemory<byte>, ArraySegment<byte>?> entries,
        FlattenedChunkData chunk) {
        // The first Data2D entry found is used.
        foreach (var entry in entries) {
            if (entry.Value is { } valueSegment) {
                var k = ChunkKey.Decode(entry.Key.Span);

                if (k is { Type: ChunkKeyType.Data2D }) {
                    Load2DBiomesFromData(chunk, valueSegment);
                    return true;
                }
            }
        }

        return false;
    }

    private void Load2DBiomesFromData(
        FlattenedChunkData chunkData,
        ReadOnlyMemory<byte> data) {
        // Only a 768-byte value is read: 256 biome bytes at offset 512, one per column of the 16
        // by 16 chunk. Any other length leaves chunk biomes unset.
        if (data.Length == 768) {
            chunkData.BiomeLayout = BiomeLayout.FlatZxLegacy;
            chunkData.Biomes = ArraySegmentPoolExtensions.Allocate<byte>(256);

            data.Span.Slice(512, 256).CopyTo(chunkData.Biomes.Value!);
        }
    }

    /// <summary>
    /// Returns both rented buffers; the extractor must not parse anything after this.
    /// </summary>
    public void Dispose() {
        Allocator<byte>.Shared.Return(_blockNameBuffer, false);
        Allocator<KeyValuePair<BlockProperty, BlockPropertyValue>>.Shared.Return(
            _propBuffer, true);
    }
}
