/*
 * Reads one chunk's NBT from a forward-only parser into a pooled FlattenedChunkData. DataVersion
 * is read at the root, and all other tags go through CheckName both at the root and inside a Level
 * compound, so either nesting is accepted. Biomes tags are classified by tag type and array length
 * into a BiomeLayout, then either sliced from flatMemory or copied into a rented buffer. Section
 * compounds go to a FlattenedSectionExtractor, are filtered, and are passed to LoadSections. After
 * parsing, each kept section with block states gets its layout, an encoding chosen by DataVersion,
 * and a bits-per-block value derived from its data size.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Peltafen.Allocation;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry;
using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Level.DataSources.Java.Flattened;

public static class FlattenedChunkExtractor
{
    /// <summary>
    /// Tag names are kept as UTF-8 bytes for comparison through parser.NameEquals.
    /// </summary>
    public static readonly byte[] TagNameDataVersion = Encoding.UTF8.GetBytes("DataVersion");
    public static readonly byte[] TagNameLevel = Encoding.UTF8.GetBytes("Level");
    public static readonly byte[] TagNameLastUpdate = Encoding.UTF8.GetBytes("LastUpdate");
    public static readonly byte[] TagNamexPos = Encoding.UTF8.GetBytes("xPos");
    public static readonly byte[] TagNamezPos = Encoding.UTF8.GetBytes("zPos");
    public static readonly byte[] TagNameInhabitedTime = Encoding.UTF8.GetBytes("InhabitedTime");
    public static readonly byte[] TagNameStatus = Encoding.UTF8.GetBytes("Status");
    public static readonly byte[] TagNameBiomes = Encoding.UTF8.GetBytes("Biomes");
    public static readonly byte[] TagNameSections = Encoding.UTF8.GetBytes("Sections");
    /// <summary>
    /// The lowercase spelling is accepted alongside "Sections".
    /// </summary>
    public static readonly byte[] TagNameSections1_18 = Encoding.UTF8.GetBytes("sections");
    public static readonly byte[] TagNameBlocks = Encoding.UTF8.GetBytes("Blocks");
    public static readonly byte[] TagNameData = Encoding.UTF8.GetBytes("Data");
    public static readonly byte[] TagNameBlockLight = Encoding.UTF8.GetBytes("BlockLight");

    /// <summary>
    /// Parses chunk nbt data into the FlattenedChunkData structure.
    /// </summary>
    /// <param name="parser">the NBT chunk</param>
    /// <param name="chunkPoint">the chunk location</param>
    /// <param name="blockRegistry">the chunk data source's current block registry</param>
    /// <param name="biomeRegistry">the chunk data source's current biome registry</param>
    /// <param name="options">NBT parsing options</param>
    public static FlattenedChunkData Load(
        IBufferedBinaryNbtParser parser,
        ChunkPoint               chunkPoint,
        IBlockRegistry           blockRegistry,
        IBiomeRegistry           biomeRegistry,
        IDefaultBlockStateResolver defaultBlockStateResolver,
        ChunkLoaderOptions       options,
        WorldMetrics             worldMetrics,
        ArraySegment<byte>?      flatMemory = null)
    {
        var result = FlattenedChunkData.Create(WorldMetrics.Minecraft);
        // Setting FlatMemory makes Dispose return it instead of Biomes, because LoadBiomes then
        // slices Biomes out of it.
        if(flatMemory is not null)
            result.FlatMemory = flatMemory;
        int? xPos = null;
        int? zPos = null;
        result.Location = chunkPoint;
        // One extractor serves every section and is disposed when Load returns.
        using var sectionExtractor = new FlattenedSectionExtractor();
        
        // Enters the root compound. FetchNextSibling then moves through its tags one at a time.
        parser.BeginChildren();


        while (parser.FetchNextSibling())
        {

            if (parser.NameEquals(TagNameDataVersion))
            {
                result.DataVersion = parser.GetInt();
                continue;
            }

            // Children of Level get the same handling as root tags.
            if (parser.NameEquals(TagNameLevel))
            {
                parser.BeginChildren();
                while (parser.FetchNextSibling())
                {
                    CheckName();
                }
                continue;
            }

            CheckName();
        }

        // The cube of BlocksPerChunk, for example 16 gives 4096.
        var blocksPerSection = worldMetrics.BlocksPerChunk * worldMetrics.BlocksPerChunk * worldMetrics.BlocksPerChunk;
        if (result.Sections != null!)
        {
            foreach(var section in result.Sections)
            {
                if(section != null && section.BlockStates != null)
                {
                    // after chunk load, we can determine the block state layout
                    section.BlockStateLayout = BlockStateLayout.Yzx;
                    // A null DataVersion compares false and selects Zxy.
                    section.BlockStateEncoding = result.DataVersion >= 2529 ? BlockStateEncoding.Yzx : BlockStateEncoding.Zxy;
                    // Integer division. For example, 2048 bytes of states for 4096 blocks gives
                    // 2048*8/4096 = 4 bits.
                    section.BitsPerBlock = section.BlockStates.Value.Count * 8 / blocksPerSection;
                }
            }
        }

        return result;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void CheckName()
        {

            if (parser.NameEquals(TagNameLastUpdate))
            {
                result.LastUpdate = parser.GetLong();
                return;
            }

            if (parser.NameEquals(TagNamexPos))
            {
                xPos = parser.GetInt();
                return;
            }

            if (parser.NameEquals(TagNamezPos))
            {
                zPos = parser.GetInt();
                return;
            }

            if (parser.NameEquals(TagNameInhabitedTime))
            {
                result.InhabitedTime = parser.GetLong();
                return;
            }

            if (parser.NameEquals(TagNameBlocks))
            {
                // The rented array may be longer than the data, so the segment is limited to
                // DataLength. Dispose returns it.
                result.McrBlocks = new ArraySegment<byte>(Allocator<byte>.Shared.Rent(parser.DataLength), 0, parser.DataLength);
                parser.GetData(result.McrBlocks.Value);
                return;
            }
            

            if (parser.NameEquals(TagNameData))
            {
                result.McrData = new ArraySegment<byte>(Allocator<byte>.Shared.Rent(parser.DataLength), 0, parser.DataLength);
                parser.GetData(result.McrData.Value);
                return;
            }

            if (parser.NameEquals(TagNameBlockLight))
            {
                result.McrBlockLight = new ArraySegment<byte>(Allocator<byte>.Shared.Rent(parser.DataLength), 0, parser.DataLength);
                parser.GetData(result.McrBlockLight.Value);
                return;
            }

            // When LoadBiomes is off, a Biomes tag matches none of the branches below and is
            // ignored.
            if (options.LoadBiomes && parser.NameEquals(TagNameBiomes))
            {
                // PrePalette
                // | Consider Big Endian
                // v
                if (parser.Type == Minecraft.Nbt.TagType.ByteArray)
                {
                    // A byte array with one entry per column is the legacy layout. Control then
                    // reaches the IntArray check, which returns because the type differs.
                    if (parser.ArrayLength == worldMetrics.BlocksPerChunk * worldMetrics.BlocksPerChunk)
                    {
                        result.BiomeLayout = BiomeLayout.FlatZxLegacy;
                        LoadBiomes();
                    }
                }

                // PostPalette
                // | Consider Big Endian
                // v
                if (parser.Type != Minecraft.Nbt.TagType.IntArray) 
                    return;

                // 16x16 array
                if (parser.ArrayLength == worldMetrics.BlocksPerChunk * worldMetrics.BlocksPerChunk)
                {
                    result.BiomeLayout = BiomeLayout.FlatZx;
                    LoadBiomes();
                    return;
                }

                // With BlocksPerChunk 16, this is 4*4 cells by 64 layers = 1024 ints for a
                // 256-block height starting at Y 0.
                if (parser.ArrayLength == worldMetrics.BlocksPerChunk / 4 * worldMetrics.BlocksPerChunk / 4 * 256 /* blocks vertically */ / 4)
                {
                    result.BiomeLayout = BiomeLayout.JavaYzx;
                    LoadBiomes();
                    result.BiomeMinY = 0;
                    return;
                }

                // With BlocksPerChunk 16, this is 1536 ints covering 384 blocks, which start at Y
                // -64. Any other length leaves BiomeLayout and Biomes unchanged.
                if (parser.ArrayLength == worldMetrics.BlocksPerChunk / 4 * worldMetrics.BlocksPerChunk / 4 * 384 /* blocks vertically */ / 4)
                {
                    result.BiomeLayout = BiomeLayout.JavaYzx;
                    LoadBiomes();
                    result.BiomeMinY = -64;
                    return;
                }
            }

            else if (parser.NameEquals(TagNameSections) || parser.NameEquals(TagNameSections1_18))
            {

                // The writer's pooled array is released when this branch ends. LoadSections has by
                // then copied the section references into its own array.
                using var sections = new ArrayPoolBufferWriter<FlattenedSectionData>(64);

                parser.BeginChildren();
                while (parser.FetchNextSibling())
                {
                    // Each list element is a compound, which must be entered before the extractor
                    // reads its tags.
                    parser.BeginChildren();
                    var section = sectionExtractor.Load(parser, blockRegistry, biomeRegistry, defaultBlockStateResolver,  options,  flatMemory);
                    var keep = false;

                    if (section.BlockPalette is not null && section.BlockPalette.Value.Count > 0)
                    {
                        keep = true;

                        // A palette holding only air marks an empty section, so it is dropped.
                        if (section.BlockPalette.Value.Count == 1)
                        {
                            if (section.BlockPalette.Value.Array![0] == blockRegistry.Air.Index)
                            {
                                keep = false;
                            }
                        }

                        // Several palette entries without block states cannot be decoded.
                        if (section.BlockPalette.Value.Count > 1 && section.BlockStates is null)
                        {
                            // we just need a Y value from this
                            keep = false;
                        }
                    }
                    // we don't need to check block data if anvil blocks are set (they are direct data)
                    else if (section.AnvilBlocks is not null)
                    {
                        // A section with no palette is kept only if it has direct block bytes.
                        keep = true;
                    }

                    if (keep)
                    {
                        sections.Write(section);
                        if (section.BiomePalette is not null)
                        {
                            // Any kept section with a biome palette switches the whole chunk to
                            // per-section biomes, overriding a layout set from a Biomes tag.
                            result.BiomeLayout = BiomeLayout.JavaSectionPalette;
                        }
                    }
                    else
                    {
                        // Discarded sections release their buffers immediately.
                        section.Dispose();
                    }
                }

                // LoadSections needs at least one section and throws if sections were already
                // loaded, so a second non-empty sections tag would fail.
                if (sections.WrittenCount > 0)
                {
                    result.LoadSections(sections);
                }

                sections.Clear();
                
            }


            // With flatMemory, Biomes points into it at DataPosition without copying. Otherwise
            // the data is copied into a rented buffer that Dispose returns.
            void LoadBiomes()
            {
                if (flatMemory is not null)
                {
                    result.Biomes = flatMemory.Value.Slice(parser.DataPosition, parser.DataLength);
                }
                else
                {
                    result.Biomes = new ArraySegment<byte>(Allocator<byte>.Shared.Rent(parser.DataLength), 0, parser.DataLength);
                    parser.GetData(result.Biomes.Value.AsSpan());
                }
            }
        }
    }
}
