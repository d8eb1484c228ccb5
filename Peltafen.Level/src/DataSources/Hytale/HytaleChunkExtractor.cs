/*
 * Decodes one serialized chunk from BSON into a pooled HytaleChunkData. The tree is walked by
 * element name: the root's Components holds ChunkColumn, EnvironmentChunk and BlockChunk, and each
 * section in ChunkColumn's Sections array has its own Components with Block and Fluid entries.
 * Every other element is skipped so the reader stays aligned. Each recognized component's Data
 * binary and Version are fetched by ReadDataBinaryFromComponent, and the binary is then parsed in
 * order with a SpanReader. Names are resolved through the world registry into global indices, and
 * palettes, maps and raw index bytes are stored in pooled ArraySegments on the chunk and its
 * sections.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Peltafen.Allocation;
using Peltafen.Level.Abstractions;
using CommunityToolkit.HighPerformance;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDb;
using Peltafen.Minecraft.Nbt;

namespace Peltafen.Level.DataSources.Hytale;

public static class HytaleChunkExtractor
{
    public static void ExtractChunkData(ArraySegment<byte> bsonDocumentBytes, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        if (bsonDocumentBytes == null)
        {
            throw new ArgumentNullException(nameof(bsonDocumentBytes));
        }

        // Frames for open BSON containers; the deepest path read here is seven containers: root,
        // Components, ChunkColumn, Sections, a section, its Components and the Block document.
        var stackBuffer = new BsonMemoryReader.Container[32];

        var reader = new BsonMemoryReader(bsonDocumentBytes.AsMemory(), stackBuffer.AsSpan());

        // The root must be entered before its elements can be iterated and closed afterwards, so
        // the start and end calls bracket ReadRoot.
        reader.ReadStartDocument();
        ReadRoot(ref reader, chunkData, registry);
        reader.ReadEndDocument();
    }

    private static void ReadRoot(ref BsonMemoryReader reader, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            // Only Components is decoded; any other top-level value is skipped so the reader lands
            // on the next element.
            if (reader.ReadName().SequenceEqual("Components"u8))
            {
                ReadComponents(ref reader, chunkData, registry);
            }
            else
            {
                reader.SkipValue();
            }
        }
    }

    private static void ReadComponents(ref BsonMemoryReader reader, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        reader.ReadStartDocument();
        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            var componentType = reader.ReadName();

            // Each handler consumes its whole component value, including the document start and
            // end, so the loop resumes at the next component.
            if (componentType.SequenceEqual("ChunkColumn"u8))
            {
                ReadChunkColumn(ref reader, chunkData, registry);
            }
            else if (componentType.SequenceEqual("EnvironmentChunk"u8))
            {
                ReadEnvironmentChunk(ref reader, chunkData, registry);
            }
            else if (componentType.SequenceEqual("BlockChunk"u8))
            {
                ReadBlockChunk(ref reader, chunkData);
            }
            else
            {
                reader.SkipValue();
            }
        }

        reader.ReadEndDocument();
    }

    private static void ReadEnvironmentChunk(ref BsonMemoryReader reader, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        // The component's version is discarded for biome data.
        var dataArray = ReadDataBinaryFromComponent(ref reader, out _);
        LoadEnvironmentChunk(dataArray, chunkData, registry);
    }

    /// <summary>
    /// Reads the big-endian environment data: a palette of internal biome ids with their names,
    /// followed by 1024 column entries, each an int32 count N, N ascending y levels and N internal biome ids.
    /// </summary>
    /// <param name="buffer"></param>
    /// <param name="chunkData"></param>
    /// <param name="registry"></param>
    private static void LoadEnvironmentChunk(ReadOnlyMemory<byte> buffer, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        // Per-thread scratch space for each biome name; a name longer than its 256 bytes makes the
        // copy below throw.
        var buf = _biomeNameBuf.Value!;
        var bufSpan = buf.AsSpan();

        var biomes = new SpanReader(buffer.Span);

        // All environment integers are big-endian. A palette count of zero or less returns before
        // anything is allocated, leaving the chunk's biome fields untouched.
        var paletteSize = biomes.ReadInt32BE();
        if (paletteSize <= 0)
        {
            return;
        }

        //the highest biome ID we expect to see.
        var maxExpectedBiomeId = 255;

        // One byte offset per column entry, 1024 in all; GetBiomeNumber indexes it with relZ *
        // BlocksPerChunk + relX.
        var zIndexReferenceSegment = ArraySegmentPoolExtensions.Allocate<int>(1024);

        //We need to reference the internal ids into the palette at runtime
        var bIndexReferenceSegment = ArraySegmentPoolExtensions.Allocate<int>(paletteSize);

        //Reverse, so we can map the registry id into the internal id
        var revReferenceSegment = ArraySegmentPoolExtensions.Allocate<int>(maxExpectedBiomeId + 1);
        // Internal ids that never appear in the palette keep -1 here, and ids above 255 are
        // rejected in the loop below.
        revReferenceSegment.AsSpan().Fill(-1);

        //Read biome names into the palette
        for (var i = 0; i < paletteSize; i++)
        {
            var internalId = biomes.ReadInt32BE();
            if (internalId > maxExpectedBiomeId)
            {
                throw new InvalidDataException($"Biome internal ID {internalId} exceeds maximum supported value of {maxExpectedBiomeId}.");
            }

            var nameLen = biomes.ReadInt16BE();

            biomes.ReadBytes(nameLen).CopyTo(bufSpan);

            // The key wraps the first nameLen bytes of the scratch buffer, which the next
            // iteration overwrites.
            var blockKey = new BlockKey(buf.AsMemory()[..nameLen]);

            {
                // bIndexReferenceSegment maps a palette position to a registry index, and
                // revReferenceSegment maps an internal id back to that position. Internal id 3
                // read as the first entry sets revReferenceSegment[3] = 0, and
                // bIndexReferenceSegment[0] holds its registry index.
                IBiome biomeInfo = registry!.BiomeRegistry.GetOrAddBiome(blockKey);
                bIndexReferenceSegment[i] = biomeInfo.Index;
                revReferenceSegment[internalId] = i;
            }
        }

        //the rest of the data is the xz indexed sections
        //so we need to skip to the start of the z index offsets
        var zIndex = biomes.ReadBytes(biomes.Remaining);
        // Offsets are measured from the start of this remaining span, which is copied unchanged
        // into Biomes, so each stored offset points into Biomes. After a column's count N, the
        // loop skips 2N + 1 int32 values, so a column with N = 2 spans 4 + 20 = 24 bytes.
        // GetBiomeNumber binary-searches the N y values and reads the id at slot N plus the found
        // index.
        var zIndexOffsets = new SpanReader(zIndex);

        //collect the z offsets and skip past them now so we can read the actual data
        for (var z = 0; z < 1024; z++)
        {
            //Remember where this section starts in the bidomes
            //(it's part of the key we use to find biomes quickly)
            zIndexReferenceSegment[z] = zIndexOffsets.Position;

            //Read the count of sections for this z
            var numberOfSections = zIndexOffsets.ReadInt32BE();

            //Skip the section data, we don't need it now
            zIndexOffsets.Skip((numberOfSections + numberOfSections + 1) * 4);
        }

        // The column bytes go into a pooled segment that Dispose returns along with the other
        // biome arrays.
        var zIndexDataSegment = ArraySegmentPoolExtensions.Allocate<byte>(zIndex.Length);
        zIndex.CopyTo(zIndexDataSegment);

        // The four segments are assigned only after all parsing succeeds, so an exception above
        // leaves the chunk's biome fields unassigned.
        chunkData.BiomeIndex = zIndexReferenceSegment;
        chunkData.Biomes = zIndexDataSegment;
        chunkData.BiomePalette = bIndexReferenceSegment;
        chunkData.BiomePaletteMap = revReferenceSegment;
    }

    /// <summary>
    /// Thread-local so extractions running on different threads never share one name buffer.
    /// </summary>
    private static readonly ThreadLocal<byte[]> _biomeNameBuf = new(() => new byte[256]); // adjust size as needed

    private static void ReadBlockChunk(ref BsonMemoryReader reader, HytaleChunkData chunkData)
    {
        var dataArray = ReadDataBinaryFromComponent(ref reader, out var _);

        LoadBlockChunk(dataArray, chunkData);
    }
    #region Load Block Chunk

    private static void LoadBlockChunk(ReadOnlyMemory<byte> buffer, HytaleChunkData chunkData)
    {
        var blockChunkReader = new SpanReader(buffer.Span);
        var version = blockChunkReader.ReadByte();

        // Block chunk integers are little-endian, unlike the environment data.
        SkipBlockTint(ref blockChunkReader);

        //Read the Tint Palette

        var numberOfEntries = blockChunkReader.ReadInt16LE();
        var biomeTintSegment = ArraySegmentPoolExtensions.Allocate<uint>(numberOfEntries);

        for (var i = 0; i < numberOfEntries; i++)
        {
            // ABGR format
            var colour = ((uint)blockChunkReader.ReadInt32LE());

            // Swaps the lowest and third bytes and keeps the other two: 0xAABBCCDD becomes
            // 0xAADDCCBB, which exchanges the red and blue positions of the stored colour.
            colour = ((colour & 0xFF00FF00) | ((colour & 0x00FF0000) >> 16) | ((colour & 0x000000FF) << 16));

            biomeTintSegment.AsSpan()[i] = colour;
        }

        // An int32 byte count is followed by exactly that many tint bytes, which are copied into a
        // pooled segment.
        var byteCount = blockChunkReader.ReadInt32LE();
        var biomeTintDataSegment = ArraySegmentPoolExtensions.Allocate<byte>(byteCount);
        blockChunkReader.ReadBytes(byteCount).CopyTo(biomeTintDataSegment.AsSpan());

        chunkData.TintPalette = biomeTintSegment;
        chunkData.TintData = biomeTintDataSegment;
    }

    #endregion

    private static void ReadChunkColumn(ref BsonMemoryReader reader, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        reader.ReadStartDocument(); // enter ChunkColumn document

        // Top-level ChunkColumn fields
        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            ReadOnlySpan<byte> fieldName = reader.ReadName();

            if (fieldName.SequenceEqual("Sections"u8))
            {
                ReadSectionsArray(ref reader, chunkData, registry);
            }
            else
            {
                reader.SkipValue();
            }
        }

        reader.ReadEndDocument();
    }

    private static void ReadSectionsArray(ref BsonMemoryReader reader, HytaleChunkData chunkData, IWorldRegistry registry)
    {
        reader.ReadStartArray();

        // Ten slots are reserved, filled in array order.
        var sections = ArraySegmentPoolExtensions.Allocate<HytaleSectionData>(10);

        var index = 0;

        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            var sectionData = ReadSectionDocument(ref reader, registry);
            // Y is the element's position in the array, so GetSectionByY, which subtracts
            // Sections[0].Y, turns a section Y straight into this index.
            sectionData.Y = index;
            sections[index] = sectionData;
            index++;
        }

        reader.ReadEndArray();

        chunkData.Sections = sections;
    }

    private static HytaleSectionData ReadSectionDocument(ref BsonMemoryReader reader, IWorldRegistry registry)
    {
        var sectionData = HytaleSectionData.Create();

        reader.ReadStartDocument();

        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            if (reader.ReadName().SequenceEqual("Components"u8))
            {
                ReadSectionComponents(ref reader, sectionData, registry);
            }
            else
            {
                reader.SkipValue();
            }
        }

        reader.ReadEndDocument();

        return sectionData;
    }

    private static void ReadSectionComponents(ref BsonMemoryReader reader, HytaleSectionData section, IWorldRegistry registry)
    {
        reader.ReadStartDocument();

        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            var componentType = reader.ReadName();
            // Block passes on the component's Version, which LoadBlockData checks, while Fluid
            // ignores its version.
            if (componentType.SequenceEqual("Block"u8))
            {
                var data = ReadDataBinaryFromComponent(ref reader, out var version);
                LoadBlockData(data, section, registry, version);
            }
            else if (componentType.SequenceEqual("Fluid"u8))
            {
                var data = ReadDataBinaryFromComponent(ref reader, out var _);
                LoadFluidData(data, section, registry);
            }
            else
            {
                reader.SkipValue();
            }
        }

        reader.ReadEndDocument();
    }

    private static void LoadFluidData(ReadOnlyMemory<byte> buffer, HytaleSectionData section, IWorldRegistry registry)
    {
        var reader = new SpanReader(buffer.Span);
        // Palette type zero marks a section without fluids and leaves every fluid field unset.
        var blockPaletteType = reader.ReadByte();
        if (blockPaletteType == 0)
        {
            //no fluid data
            return;
        }

        // Read block palette
        var numBlocks = reader.ReadInt16BE();

        // Internal ids go through a 4001-slot table, so ids from 0 to 4000 can be stored.
        var blockPaletteMapSize = 4000;
        section.BitsPerFluid = GetBitsPerBlock(blockPaletteType);
        section.FluidPalette = ArraySegmentPoolExtensions.Allocate<int>(numBlocks);
        section.FluidPaletteMap = ArraySegmentPoolExtensions.Allocate<int>(blockPaletteMapSize + 1);
        section.FluidPaletteMap.Value.AsSpan().Fill(-1);

        // Each palette entry holds an internal id whose width follows the palette type, an int16
        // name length, the name bytes and one more int16 that is read and discarded.
        for (var i = 0; i < numBlocks; i++)
        {
            //Get the internal id from the palette
            var index = blockPaletteType switch
            {
                PaletteTypes.HalfByte => reader.ReadByte(),
                PaletteTypes.Byte => reader.ReadByte(),
                PaletteTypes.Short => reader.ReadInt16BE(),
                _ => throw new NotSupportedException(),
            };

            //read the index
            var nameLen = reader.ReadInt16BE();
            // The key slices the source buffer at the reader's position before the name bytes are
            // skipped.
            var blockKey = new BlockKey(buffer.Slice(reader.Position, nameLen));

            reader.Skip(nameLen);
            reader.ReadInt16BE();

            // FluidPalette holds the registry index for each palette position, and FluidPaletteMap
            // points each internal id at that position. For example, internal id 7 read as the
            // third entry gives FluidPaletteMap[7] = 2.
            var blockState = registry.BlockRegistry.GetOrAddBlockState(blockKey, Array.Empty<KeyValuePair<BlockProperty, BlockPropertyValue>>());

            //set the global index against the section internal index
            section.FluidPalette!.Value.Array![i] = blockState.Index;
            //also get the internal id with our not so correct internal id map
            section.FluidPaletteMap!.Value.Array![index] = i;
        }

        // Read block indices array
        var expectedBlockStatesSize = GetBlockStatesLength(blockPaletteType);

        // The packed index array has a fixed size per palette type, taken from
        // GetBlockStatesLength.
        var blockIndicesData = reader.ReadBytes(expectedBlockStatesSize);
        section.Fluids = ArraySegmentPoolExtensions.Allocate<byte>(expectedBlockStatesSize);
        blockIndicesData.CopyTo(section.Fluids.Value.AsSpan());
    }

    private static void LoadBlockData(ReadOnlyMemory<byte> buffer, HytaleSectionData section, IWorldRegistry registry, int version)
    {
        var reader = new SpanReader(buffer.Span);

        // Version is 0 when the component had no Version field, so such data is rejected as well.
        if (version < 6)
        {
            throw new NotSupportedException($"Block data version {version} not supported");
        }

        // A leading int32 is read past without being used.
        reader.ReadInt32BE();

        var blockPaletteType = reader.ReadByte();
        if (blockPaletteType == 0)
        {
            return;
        }

        // Read block palette
        var numBlocks = reader.ReadInt16BE();
        var blockPaletteMapSize = 4000; //Section_x_y_z is a 16^3 block, no registry is likely to have more than this many internal ids (yet!)

        section.BitsPerBlock = GetBitsPerBlock(blockPaletteType);
        section.BlockPalette = ArraySegmentPoolExtensions.Allocate<int>(numBlocks);
        section.BlockPaletteMap = ArraySegmentPoolExtensions.Allocate<int>(blockPaletteMapSize + 1);
        section.BlockPaletteMap.Value.AsSpan().Fill(-1);

        for (var i = 0; i < numBlocks; i++)
        {
            var index = blockPaletteType switch
            {
                PaletteTypes.HalfByte => reader.ReadByte(),
                PaletteTypes.Byte => reader.ReadByte(),
                PaletteTypes.Short => reader.ReadInt16BE(),
                _ => throw new NotSupportedException(),
            };

            //Get the key
            var nameLen = reader.ReadInt16BE();
            // Strip an optional leading '*' from the key
            var leadingOffset = buffer.Span[reader.Position] == '*' ? 1 : 0;
            // The name is sliced after any leading '*' and cut before "_State_Definitions_" when
            // that marker appears past the first byte, so "*Rock_State_Definitions_Big" becomes
            // "Rock". The reader still skips the full nameLen bytes.
            var keyRaw = buffer.Slice(reader.Position + leadingOffset, nameLen - leadingOffset);
            var sdIndex = keyRaw.Span.IndexOf("_State_Definitions_"u8);
            if (sdIndex > 0)
            {
                keyRaw = keyRaw.Slice(0, sdIndex);
            }

            var blockKey = new BlockKey(keyRaw);
            reader.Skip(nameLen);

            //Skip the properties, we dont care about them
            var sectionDataLen = reader.ReadInt16BE();

            // Entries are registered without properties, so names that differ only after the
            // stripped marker produce the same key.
            var blockState = registry.BlockRegistry.GetOrAddBlockState(blockKey, Array.Empty<KeyValuePair<BlockProperty, BlockPropertyValue>>());

            //set the global index against the section internal index

            section.BlockPalette!.Value.Array![i] = blockState.Index;
            //also get the internal id with our not so correct internal id map
            section.BlockPaletteMap!.Value.Array![index] = i;
        }

        // Read block indices array
        var expectedBlockStatesSize = GetBlockStatesLength(blockPaletteType);

        var blockIndicesData = reader.ReadBytes(expectedBlockStatesSize);
        section.BlockStates = ArraySegmentPoolExtensions.Allocate<byte>(expectedBlockStatesSize);
        blockIndicesData.CopyTo(section.BlockStates.Value.AsSpan());

        // These fields must be passed in this order to reach the light data: an int16, an int16
        // count of 8-byte entries, a palette with 2-byte values, a palette with 1-byte values,
        // then local and global light.
        reader.ReadInt16BE();

        var count = reader.ReadInt16BE();

        reader.Skip(count * 8);

        SkipPalette(ref reader, 2);

        SkipPalette(ref reader, 1);

        section.LocalLight = ReadLight(ref reader);

        section.GlobalLight = ReadLight(ref reader);
    }

    private static ArraySegment<byte>? ReadLight(ref SpanReader reader)
    {
        // Light data starts with an int16 that is skipped and a flag byte: 0 means no light data
        // and returns null, 1 means a serialized octree follows.
        reader.ReadInt16BE();

        var op = reader.ReadByte();
        switch (op)
        {
            case 0:
                break;

            case 1:
                {
                    var length = reader.ReadInt32BE();
                    var fromBytes = reader.ReadBytes(length);

                    // The output gets 23/20 of the input length, so 20 input bytes give 23, and
                    // each decoded node takes 17 bytes.
                    var toBytes = ArraySegmentPoolExtensions.Allocate<byte>((length * 23) / 20);

                    // Octree[17]:
                    //    IsLeaf[1]
                    //    Children[16]: ushort[leaf.index] or Octree[child.index] if has.index
                    var fromReader = new SpanReader(fromBytes);
                    DeserializeOctree(ref fromReader, toBytes, 0, 0);

                    return toBytes;
                }
            default:
                throw new InvalidDataException($"Suspicious boolean value {op}");
        }

        return null;
    }

    private static short DeserializeOctree(ref SpanReader from, Span<byte> to, int position, short segmentIndex)
    {
        // This byte is used as a bitmask: bit i set means child i is a nested node, and a clear
        // bit means the child is a big-endian int16 value stored inline.
        var isLeaf = from.ReadByte();
        // Node n is written at byte n * 17 as the mask followed by eight big-endian int16 child
        // slots.
        to[position * 17] = isLeaf;

        for (var i = 0; i < 8; i++)
        {
            short section;

            if (((isLeaf >> i) & 1) == 1)
            {
                // Nested nodes are numbered in depth-first order, and the slot stores the child's
                // node number. The recursion returns the last number used, so later siblings
                // continue after the whole subtree. With a root mask of 1, child 0 becomes node 1
                // at byte 17, and root slot 0 holds 1.
                segmentIndex++;
                section = segmentIndex;
                segmentIndex = DeserializeOctree(ref from, to, segmentIndex, segmentIndex);
            }
            else
            {
                section = from.ReadInt16BE();
            }

            BinaryPrimitives.WriteInt16BigEndian(to[(position * 17 + i * 2 + 1)..], section);
        }

        return segmentIndex;
    }

    private static void SkipPalette(ref SpanReader reader, int idSize)
    {
        // Moves past a palette without keeping it: each entry is an internal id sized by the
        // palette type, then idSize bytes, then two bytes, and the palette is followed by the
        // index array.
        var blockPaletteType = reader.ReadByte();
        if (blockPaletteType == 0)
        {
            return;
        }

        // Read block palette
        var numBlocks = reader.ReadInt16BE();

        for (var i = 0; i < numBlocks; i++)
        {
            switch (blockPaletteType)
            {
                case PaletteTypes.HalfByte:
                    reader.ReadByte();
                    break;

                case PaletteTypes.Byte:
                    reader.ReadByte();
                    break;

                case PaletteTypes.Short:
                    reader.ReadInt16BE();
                    break;

                default:
                    throw new NotSupportedException();
            }

            reader.Skip(idSize);

            reader.Skip(2);
        }

        // Read block indices array
        var expectedBlockStatesSize = GetBlockStatesLength(blockPaletteType);

        reader.Skip(expectedBlockStatesSize);
    }

    /// <summary>
    /// Byte lengths of the packed index array for 32768 entries at 4, 8 or 16 bits each, matching
    /// GetBitsPerBlock.
    /// </summary>
    private static int GetBlockStatesLength(int blockPaletteType) => blockPaletteType switch
    {
        PaletteTypes.Empty => 0,
        PaletteTypes.HalfByte => 16384, // 32^3 / 2
        PaletteTypes.Byte => 32768,     // 32^3
        PaletteTypes.Short => 65536,    // 32^3 * 2
        _ => throw new InvalidDataException($"Unknown palette type ({blockPaletteType})"),
    };

    private static int GetBitsPerBlock(int blockPaletteType) => blockPaletteType switch
    {
        PaletteTypes.Empty => 0,
        PaletteTypes.HalfByte => 4,
        PaletteTypes.Byte => 8,
        PaletteTypes.Short => 16,
        _ => throw new InvalidDataException($"Unknown palette type ({blockPaletteType})"),
    };

    /// <summary>
    /// reads a BSON document with a "Data" field of Binary type, and a "Version" int32 field.
    /// returns the version and the Data field as ReadOnlyMemory of bytes.
    /// </summary>
    private static ReadOnlyMemory<byte> ReadDataBinaryFromComponent(ref BsonMemoryReader reader, out int version)
    {
        // Fields may appear in either order. When one is absent, its output keeps this default:
        // empty Data or version 0.
        version = 0;
        var dataArray = ReadOnlyMemory<byte>.Empty;

        reader.ReadStartDocument();

        // Data document
        while (reader.ReadBsonType() != BsonType.EndOfDocument)
        {
            var prop = reader.ReadName();
            if (prop.SequenceEqual("Data"u8))
            {
                dataArray = reader.ReadBytes(out var _);
            }
            else if (prop.SequenceEqual("Version"u8))
            {
                version = reader.ReadInt32();
            }
            else
            {
                reader.SkipValue();
            }
        }

        reader.ReadEndDocument();

        return dataArray;
    }

    internal static void SkipBlockTint(ref SpanReader reader)
    {
        // Skips an int16 count of two-byte entries, then an int32 byte count and that many bytes.
        var count = reader.ReadInt16LE();
        reader.Skip(count * 2);
        var byteCount = reader.ReadInt32LE();
        reader.Skip(byteCount);
    }
}
