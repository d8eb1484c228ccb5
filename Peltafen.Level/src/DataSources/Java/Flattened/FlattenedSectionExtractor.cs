/*
 * Reads one chunk section's NBT compound from a buffered parser into a FlattenedSectionData, and
 * recognizes both the top-level Palette/BlockStates tags with Anvil Blocks/Data/Add arrays and the
 * nested block_states/biomes compounds. Palette entries are turned into block-state or biome
 * indices through the registries. Packed data and light arrays are either sliced out of a
 * caller-supplied flat buffer or copied into rented arrays. Two rented scratch buffers are
 * instance fields that every Load call reuses, and Dispose returns them.
 */
using System.IO;
using System.Text;
using Peltafen.Allocation;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Registry;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Minecraft.BitPackedArray;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Geometry;

namespace Peltafen.Level.DataSources.Java.Flattened;

/// <summary>
/// Owns the scratch buffers, so dispose one instance after its last Load instead of creating one
/// per section.
/// </summary>
public class FlattenedSectionExtractor : IDisposable
{
    /// <summary>
    /// Tag names are kept as UTF-8 bytes because the parser compares names bytewise through
    /// NameEquals. The nested palette and data names repeat the same bytes for block states and
    /// biomes.
    /// </summary>
    public static readonly byte[] TagNameY = Encoding.UTF8.GetBytes("Y");
    public static readonly byte[] TagNameBlocks = Encoding.UTF8.GetBytes("Blocks");
    public static readonly byte[] TagNameData = Encoding.UTF8.GetBytes("Data");
    public static readonly byte[] TagNameAdd = Encoding.UTF8.GetBytes("Add");
    public static readonly byte[] TagNameBlockLight = Encoding.UTF8.GetBytes("BlockLight");
    public static readonly byte[] TagNameBlockStates = Encoding.UTF8.GetBytes("BlockStates");
    public static readonly byte[] TagNameBlockStates1_18 = Encoding.UTF8.GetBytes("block_states");
    public static readonly byte[] TagNameBlockStates1_18_Palette = Encoding.UTF8.GetBytes("palette");
    public static readonly byte[] TagNameBlockStates1_18_Data = Encoding.UTF8.GetBytes("data");
    public static readonly byte[] TagNameBiomes1_18 = Encoding.UTF8.GetBytes("biomes");
    public static readonly byte[] TagNameBiomes1_18_Palette = Encoding.UTF8.GetBytes("palette");
    public static readonly byte[] TagNameBiomes1_18_Data = Encoding.UTF8.GetBytes("data");
    public static readonly byte[] TagNamePalette = Encoding.UTF8.GetBytes("Palette");
    public static readonly byte[] TagNameName = Encoding.UTF8.GetBytes("Name");
    public static readonly byte[] TagNameId = Encoding.UTF8.GetBytes("id");
    public static readonly byte[] TagNameProperties = Encoding.UTF8.GetBytes("Properties");
    public static readonly byte[] TagNamePropertiesLow = Encoding.UTF8.GetBytes("properties");

    /// <summary>
    /// Holds the name bytes of the palette entry being parsed. A name longer than this array's
    /// actual length, as returned by the allocator, is rejected.
    /// </summary>
    private readonly byte[] _blockNameBuffer = Allocator<byte>.Shared.Rent(128);

    /// <summary>
    /// Collects the resolved property pairs of one palette entry. An entry with more properties
    /// than this array holds throws.
    /// </summary>
    private readonly KeyValuePair<BlockProperty, BlockPropertyValue>[] _blockPropertiesBuffer =
        Allocator<KeyValuePair<BlockProperty, BlockPropertyValue>>.Shared.Rent(128);

    private bool _isDisposed;

    /// <summary>
    /// Returns the smallest n with 2^n &gt;= value. For example, 5 doubles x through 2, 4 and 8,
    /// giving 3. Both 1 and 0 (or any negative value) give 0.
    /// </summary>
    private static int GetBitCount(int value)
    {
        var x = 1;
        var result = 0;

        while (value > x)
        {
            x <<= 1;
            result++;
        }

        return result;
    }

    /// <summary>
    /// Walks the current compound's children with FetchNextSibling and fills the result from tags
    /// whose names match. Unrecognized tags, and tags switched off by options, are skipped. Arrays
    /// rented here are referenced by the returned data and are not returned by this method.
    /// </summary>
    public FlattenedSectionData Load(IBufferedBinaryNbtParser parser, IBlockRegistry blockRegistry,
        IBiomeRegistry biomeRegistry, IDefaultBlockStateResolver? defaultBlockStateResolver,
        ChunkLoaderOptions options, ArraySegment<byte>? flatMemory = null)
    {
        var result = FlattenedSectionData.Create(WorldMetrics.Minecraft);

        // Grows the palette array by renting idx + 256 ints whenever it is full, copying the old
        // contents and returning the old array. The check uses palette.Length because the
        // allocator may hand back a longer array than requested.
        void ReadPalette()
        {
            parser.BeginChildren();

            // load palette into an array
            var palette = Allocator<int>.Shared.Rent(256);
            var idx = 0;

            while (LoadBlockPaletteEntry(parser, blockRegistry, defaultBlockStateResolver, out var newBlockStateIndex))
            {
                if (idx == palette.Length)
                {
                    var newArray = Allocator<int>.Shared.Rent(idx + 256);
                    palette.AsSpan().CopyTo(newArray.AsSpan());
                    Allocator<int>.Shared.Return(palette, false);
                    palette = newArray;
                }

                palette[idx++] = newBlockStateIndex;
            }

            // The segment's count marks the valid entries, since the rented array may be longer
            // than idx.
            result.BlockPalette = new ArraySegment<int>(palette, 0, idx);
        }

        // A palette of 5 biomes gives GetBitCount(5) = 3 bits per biome and the accessor at index
        // 3. A single-biome palette gives 0 bits.
        void ReadBiomePalette()
        {
            parser.BeginChildren();

            // load palette into an array
            var palette = Allocator<int>.Shared.Rent(64);
            var idx = 0;

            while (LoadBiomePaletteEntry(parser, biomeRegistry, out var newBiomeIndex))
            {
                if (idx == palette.Length)
                {
                    var newArray = Allocator<int>.Shared.Rent(idx + 256);
                    palette.AsSpan().CopyTo(newArray.AsSpan());
                    Allocator<int>.Shared.Return(palette, false);
                    palette = newArray;
                }

                palette[idx++] = newBiomeIndex;
            }

            result.BiomePalette = new ArraySegment<int>(palette, 0, idx);
            result.BitsPerBiome = GetBitCount(idx);
            result.BiomeAccessor = BitPackedArrayAccessor.AlignedBigEndianInt64Intf[result.BitsPerBiome];
            result.BiomeLayout = BiomeLayout.JavaSectionPalette;
        }

        void ReadBlockStates()
        {
            // With a flat buffer the data is not copied. DataPosition must therefore be an offset
            // into flatMemory, and the result stays valid only while that buffer does.
            if (flatMemory != null)
            {
                result.BlockStates = flatMemory?.Slice(parser.DataPosition, parser.DataLength);
            }
            else
            {
                // The segment is cut to DataLength because the rented array may be longer.
                result.BlockStates = new ArraySegment<byte>(Allocator<byte>.Shared.Rent(parser.DataLength), 0,
                    parser.DataLength);
                parser.GetData(result.BlockStates.Value.AsSpan());
            }
        }

        void ReadBiomes()
        {
            if (flatMemory != null)
            {
                result.Biomes = flatMemory?.Slice(parser.DataPosition, parser.DataLength);
            }
            else
            {
                result.Biomes = new ArraySegment<byte>(Allocator<byte>.Shared.Rent(parser.DataLength), 0,
                    parser.DataLength);
                parser.GetData(result.Biomes.Value.AsSpan());
            }
        }

        // Recorded so that consumers can tell that the segments above point into this caller's
        // buffer.
        result.FlatArray = flatMemory;

        while (parser.FetchNextSibling())
        {
            if (parser.NameEquals(TagNameY))
            {
                // Y is read as an int when stored as Int, and otherwise as a signed byte, so
                // negative section heights survive.
                result.Y = parser.Type == TagType.Int ? parser.GetInt() : parser.GetSByte();
            }
            else if (options.LoadBlockLight && parser.NameEquals(TagNameBlockLight))
            {
                if (flatMemory != null)
                {
                    result.BlockLight = flatMemory?.Slice(parser.DataPosition, parser.DataLength);
                }
                else
                {
                    result.BlockLight = new ArraySegment<byte>(Allocator<byte>.Shared.Rent(parser.DataLength), 0,
                        parser.DataLength);
                    parser.GetData(result.BlockLight.Value.AsSpan());
                }
            }
            else if (parser.NameEquals(TagNameBlockStates))
            {
                // BlockStates and Palette write separate fields, so their order in the compound
                // does not matter.
                ReadBlockStates();
            }
            else if (parser.NameEquals(TagNamePalette))
            {
                ReadPalette();
            }
            else if (options.LoadBiomes && parser.NameEquals(TagNameBiomes1_18))
            {
                // With LoadBiomes off this tag matches no branch below it and is skipped.
                parser.BeginChildren();

                while (parser.FetchNextSibling())
                {
                    if (parser.NameEquals(TagNameBiomes1_18_Palette))
                    {
                        ReadBiomePalette();
                    }
                    else if (parser.NameEquals(TagNameBiomes1_18_Data))
                    {
                        ReadBiomes();
                    }
                }
            }
            else if (parser.NameEquals(TagNameBlockStates1_18))
            {
                // In the nested layout, block_states holds its own palette and data children,
                // which feed the same helpers as the top-level tags.
                parser.BeginChildren();

                while (parser.FetchNextSibling())
                {
                    if (parser.NameEquals(TagNameBlockStates1_18_Palette))
                    {
                        ReadPalette();
                    }
                    else if (parser.NameEquals(TagNameBlockStates1_18_Data))
                    {
                        ReadBlockStates();
                    }
                }
            }
            else if (parser.NameEquals(TagNameBlocks)) // Anvil chunks, 4kb of blocks without names
            {
                // Flat slices keep the tag's own length. A copied array is rented at 4096 bytes or
                // more, and its segment always spans exactly 4096 bytes, one per block of a
                // 16x16x16 section.
                if (flatMemory != null)
                {
                    result.AnvilBlocks = flatMemory?.Slice(parser.DataPosition, parser.DataLength);
                }
                else
                {
                    var buffer = Allocator<byte>.Shared.Rent(Math.Max(parser.DataLength, 4 * 1024));
                    parser.GetData(buffer.AsSpan());
                    result.AnvilBlocks = new ArraySegment<byte>(buffer, 0, 4 * 1024);
                }
            }
            else if (parser.NameEquals(TagNameData)) // and last 2k of block metadata
            {
                if (flatMemory != null)
                {
                    result.AnvilData = flatMemory?.Slice(parser.DataPosition, parser.DataLength);
                }
                else
                {
                    // Copied metadata is exposed as exactly 2048 bytes, half a byte per block.
                    var buffer = Allocator<byte>.Shared.Rent(Math.Max(parser.DataLength, 2 * 1024));
                    parser.GetData(buffer.AsSpan());
                    result.AnvilData = new ArraySegment<byte>(buffer, 0, 2 * 1024);
                }
            }
            else if (parser.NameEquals(TagNameAdd)) // and the extra memory for block ids
            {
                if (flatMemory != null)
                {
                    result.AnvilAdd = flatMemory?.Slice(parser.DataPosition, parser.DataLength);
                }
                else
                {
                    // Like Data, a copied Add array always spans 2048 bytes.
                    var buffer = Allocator<byte>.Shared.Rent(Math.Max(parser.DataLength, 2 * 1024));
                    parser.GetData(buffer.AsSpan());
                    result.AnvilAdd = new ArraySegment<byte>(buffer, 0, 2 * 1024);
                }
            }
        }

        return result;
    }

    public void Dispose()
    {
        // Repeated Dispose calls return early, so each scratch buffer goes back to the allocator
        // only once.
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        Allocator<byte>.Shared.Return(_blockNameBuffer, false);
        Allocator<KeyValuePair<BlockProperty, BlockPropertyValue>>.Shared.Return(_blockPropertiesBuffer, true);
    }

    /// <summary>
    /// Advances to the next palette element and returns false when none is left. An element is
    /// either a compound with a name child and optional properties, or a bare string holding the
    /// name.
    /// </summary>
    private bool LoadBlockPaletteEntry(IBufferedBinaryNbtParser parser, IBlockRegistry blockRegistry,
        IDefaultBlockStateResolver? defaultBlockStateResolver, out int result)
    {
        result = -1;

        if (!parser.FetchNextSibling())
        {
            return false;
        }


        var nameLength = 0;
        var propCount = 0;

        if (parser.Type == TagType.Compound)
        {
            parser.BeginChildren();
            while (parser.FetchNextSibling())
            {
                // An unnamed child is also taken as the block name, alongside Name and id.
                if (parser.NameEquals(TagNameName) || parser.NameEquals(TagNameId) || parser.NameLength == 0)
                {
                    if (parser.DataLength > _blockNameBuffer.Length)
                    {
                        throw new InvalidDataException("Section palette entry name is too long");
                    }

                    nameLength = parser.DataLength;
                    // Only the first nameLength bytes of the shared buffer belong to this entry,
                    // and the next entry overwrites them.
                    parser.GetData(_blockNameBuffer);
                }
                else if (parser.NameEquals(TagNameProperties) || parser.NameEquals(TagNamePropertiesLow))
                {
                    parser.BeginChildren();
                    while (parser.FetchNextSibling())
                    {
                        if (propCount >= _blockPropertiesBuffer.Length)
                        {
                            throw new InvalidDataException("Section palette entry has too many properties");
                        }

                        // Property names and values are registered on demand, so unseen properties
                        // grow the registry instead of failing.
                        var blockProp = blockRegistry.GetOrAddBlockProperty(parser.NameMemory);
                        // Every property value is read as NBT String data.
                        var blockPropValue = blockProp.GetOrAddValue(parser.DataMemory, TagType.String, BinaryNbtFormat.BinaryNbt);
                        _blockPropertiesBuffer[propCount] =
                            new KeyValuePair<BlockProperty, BlockPropertyValue>(blockProp, blockPropValue);
                        propCount++;
                    }
                }
            }
        }
        else if (parser.Type == TagType.String)
        {
            if (parser.DataLength > _blockNameBuffer.Length)
            {
                throw new InvalidDataException("Section palette entry name is too long");
            }

            nameLength = parser.DataLength;
            parser.GetData(_blockNameBuffer);
        }
        else
        {
            throw new InvalidDataException("Unknown blockstate format in chunk NBT");
        }

        // A compound that holds only properties, or an empty name, ends up here and throws.
        if (nameLength == 0)
        {
            throw new InvalidDataException("Section palette entry has no name");
        }

        var key = new BlockKey(_blockNameBuffer.AsMemory(0, nameLength));

        // A bare name such as "minecraft:stone" with a resolver takes that resolver's default
        // state. With no resolver, or with properties, the registry looks up or adds the exact
        // state, using an empty property list when there are none.
        if (propCount == 0 && defaultBlockStateResolver != null)
        {
            result = defaultBlockStateResolver.GetDefaultBlockState(key);
        }
        else
        {
            result = blockRegistry.GetOrAddBlockState(key, _blockPropertiesBuffer.AsMemory().Slice(0, propCount)).Index;
        }

        return true;
    }

    /// <summary>
    /// Each biome palette element's data bytes become the key, and the registry's index for that
    /// key, found or newly added, is the palette value.
    /// </summary>
    private bool LoadBiomePaletteEntry(IBufferedBinaryNbtParser parser, IBiomeRegistry biomeRegistry, out int result)
    {
        result = -1;

        if (!parser.FetchNextSibling())
        {
            return false;
        }

        result = biomeRegistry.GetOrAddBiome(new BlockKey(parser.DataMemory)).Index;

        return true;
    }
}
