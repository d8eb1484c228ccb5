/*
 * NbtWriter builds binary NBT by hand in either byte order. Tag writes a type byte and a name, Num
 * the low bytes of a number, Str a two-byte length and UTF-8 text, End a zero type byte. The first
 * test builds a compound holding every tag type and checks each value after
 * NbtConvert.Deserialize, then walks only the top-level children with BinaryNbtMemoryParser. The
 * second wraps documents as a gzip file and as a little-endian file behind an 8-byte header, and
 * reads them through GZip.Decompress and LevelDatFile.Read.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Peltafen.Minecraft.Compression;
using Peltafen.Minecraft.FileFormats.Bedrock.LevelDat;
using Peltafen.Minecraft.Nbt;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Parsers;
using Peltafen.Minecraft.Nbt.Serializers;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Tests.Minecraft;

public class NbtTests
{
    [Theory]
    [InlineData(BinaryNbtFormat.Big)]
    [InlineData(BinaryNbtFormat.Little)]
    public void ReadsEveryTagTypeInBothByteOrders(BinaryNbtFormat format)
    {
        var w = new NbtWriter(format == BinaryNbtFormat.Big);
        w.Tag(TagType.Compound, "root");
        // Each number is written at its tag's width, byte 1, short 2, int 4, long 8; float and
        // double are written as raw bits.
        w.Tag(TagType.Byte, "b").Num(1, -5).Tag(TagType.Short, "s").Num(2, 300).Tag(TagType.Int, "i").Num(4, -70000);
        w.Tag(TagType.Long, "l").Num(8, 1L << 40).Tag(TagType.Float, "f").Num(4, BitConverter.SingleToInt32Bits(1.5f));
        w.Tag(TagType.Double, "d").Num(8, BitConverter.DoubleToInt64Bits(-2.25));
        // The byte array is a 4-byte count of 3 and three bytes; "hé" is three UTF-8 bytes, so its
        // length prefix is 3, not the 2 characters.
        w.Tag(TagType.ByteArray, "ba").Num(4, 3).Num(1, 1).Num(1, 2).Num(1, 3).Tag(TagType.String, "str").Str("hé");
        // The int array has a count of 2 and two ints, the long array a count of 1 and one long.
        w.Tag(TagType.IntArray, "ia").Num(4, 2).Num(4, 1).Num(4, -2).Tag(TagType.LongArray, "la").Num(4, 1).Num(8, long.MinValue);
        w.Tag(TagType.Compound, "c");
        // List elements have no type byte or name; the first compound holds x = 7 and an End, the
        // second is only an End, an empty compound.
        w.Tag(TagType.List, "lc").Num(1, (int)TagType.Compound).Num(4, 2).Tag(TagType.Int, "x").Num(4, 7).End().End();
        // A list of two lists: the first holds ints 1 and 2, the second has element type 0 and
        // count 0.
        w.Tag(TagType.List, "ll").Num(1, (int)TagType.List).Num(4, 2).Num(1, (int)TagType.Int).Num(4, 2).Num(4, 1).Num(4, 2).Num(1, 0).Num(4, 0);
        // The ends close "c" and then the root; "after" follows the nested lists, so reading has
        // to resume at the right byte.
        w.End().Tag(TagType.String, "after").Str("z").End();
        var document = w.ToArray();

        var root = NbtConvert.Deserialize(document, format);

        Assert.Equal("root", root.Name);
        // All four integer widths are read through GetAsLong.
        Assert.Equal(new long[] { -5, 300, -70000, 1L << 40 }, new[] { "b", "s", "i", "l" }.Select(n => root[n].GetAsLong()));
        Assert.Equal(1.5f, root.Find("f").GetAsFloat());
        Assert.Equal(-2.25, root.Find("d").GetAsDouble());
        Assert.Equal(new byte[] { 1, 2, 3 }, root.Find("ba").GetAsByteArray());
        Assert.Equal("hé", root.Find("str").GetAsString());
        Assert.Equal(new[] { 1, -2 }, root.Find<IntArrayTag>("ia").Value);
        Assert.Equal(new[] { long.MinValue }, root.Find<TagNodeLongArray>("la").Data);
        // A path with "/" reaches a tag inside a nested compound.
        var compounds = root.Find<ListTag>("c/lc").Cast<CompoundTag>().ToList();
        Assert.Equal(7, compounds[0]["x"].GetAsInt());
        Assert.Empty(compounds[1].Nodes);
        var lists = root.Find<ListTag>("c/ll");
        Assert.Equal(2, ((ListTag)lists[0])[1].GetAsInt());
        Assert.Empty((ListTag)lists[1]);
        Assert.Equal("z", root.Find("after").GetAsString());

        // walking without entering skips every payload and ends right after the root
        using var parser = new BinaryNbtMemoryParser(document, format);
        // BeginChildren enters the root; FetchNextSibling then moves across its children without
        // entering them, so "x" and the list contents are never named.
        parser.BeginChildren();
        var names = new List<string>();
        while (parser.FetchNextSibling())
            names.Add(parser.Name);
        Assert.Equal(new[] { "b", "s", "i", "l", "f", "d", "ba", "str", "ia", "la", "c", "after" }, names);
        // Ending exactly at the document's length shows that skipping consumed every payload, the
        // nested lists included.
        Assert.Equal(document.Length, parser.InputPosition);
    }

    [Fact]
    public void ReadsJavaAndBedrockLevelDat()
    {
        var java = new NbtWriter(true);
        java.Tag(TagType.Compound, "").Tag(TagType.Compound, "Data").Tag(TagType.String, "LevelName").Str("Java world");
        java.Tag(TagType.Int, "DataVersion").Num(4, 3465).End().End();
        var gzipped = new MemoryStream();
        // leaveOpen keeps gzipped usable once the GZipStream is disposed, and disposing it writes
        // out the compressed data.
        using (var gzip = new GZipStream(gzipped, CompressionMode.Compress, true))
            gzip.Write(java.ToArray());
        using var javaNbt = GZip.Decompress(gzipped.ToArray());
        var javaRoot = NbtConvert.Deserialize(javaNbt.Memory, BinaryNbtFormat.Big);
        Assert.Equal("Java world", javaRoot.Find("Data/LevelName").GetAsString());
        Assert.Equal(3465, javaRoot.Find<CompoundTag>("Data")["DataVersion"].GetAsInt());

        var bedrock = new NbtWriter(false);
        bedrock.Tag(TagType.Compound, "").Tag(TagType.String, "LevelName").Str("Bedrock world").Tag(TagType.Long, "RandomSeed").Num(8, -9).End();
        var nbt = bedrock.ToArray();
        var levelDat = new byte[8 + nbt.Length];
        // Header: a 4-byte value of 10, then the payload length as a 4-byte little-endian number,
        // then the payload.
        BinaryPrimitives.WriteInt32LittleEndian(levelDat, 10);
        BinaryPrimitives.WriteInt32LittleEndian(levelDat.AsSpan(4), nbt.Length);
        nbt.CopyTo(levelDat, 8);
        var bedrockRoot = LevelDatFile.Read(new MemoryStream(levelDat));
        Assert.Equal("Bedrock world", bedrockRoot.Find("LevelName").GetAsString());
        Assert.Equal(-9, bedrockRoot.Find("RandomSeed").GetAsLong());

        // Dropping the last byte makes the payload shorter than its header says, and reading
        // throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => LevelDatFile.Read(new MemoryStream(levelDat[..^1])));
    }

    internal sealed class NbtWriter(bool bigEndian)
    {
        private readonly MemoryStream _stream = new();

        public NbtWriter Tag(TagType type, string name) => Num(1, (int)type).Str(name);

        public NbtWriter End() => Num(1, 0);

        public NbtWriter Str(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Num(2, bytes.Length);
            _stream.Write(bytes);
            return this;
        }

        public NbtWriter Num(int size, long value)
        {
            var bytes = new byte[8];
            if (bigEndian)
                BinaryPrimitives.WriteInt64BigEndian(bytes, value);
            else
                BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
            // Num encodes all 8 bytes and keeps the low-order ones: the last size bytes in
            // big-endian, the first size in little-endian; Num(2, 300) gives 01 2C or 2C 01.
            _stream.Write(bigEndian ? bytes.AsSpan(8 - size) : bytes.AsSpan(0, size));
            return this;
        }

        public byte[] ToArray() => _stream.ToArray();
    }
}
