/*
 * Packs a fixed sequence of 4096 values at each tested bit width into three layouts and reads
 * every index back through each accessor table entry for that width. The layouts are 64-bit
 * big-endian words where no value crosses a word, 32-bit little-endian words kept the same way,
 * and a continuous 64-bit big-endian bit stream. Values supplies the expected numbers, Pack turns
 * them into bytes, and AssertReads drives one accessor over all indices. A second test builds
 * byte, nibble and big-endian 16-bit arrays by hand for the byte-oriented accessors.
 */
using System.Buffers.Binary;
using Peltafen.Minecraft.BitPackedArray;

namespace Peltafen.Tests.LowerParts;

public class BitPackedArrayTests
{
    /// <summary>
    /// Number of entries in every packed array; Pack's sizing and AssertReads' loop both rely on
    /// it.
    /// </summary>
    private const int Count = 4096;

    private static int[] Values(int bits)
    {
        // max is the all-ones value for the width, e.g. 5 bits gives 31, and masking with it keeps
        // every generated value in range.
        var max = (1 << bits) - 1;
        var values = new int[Count];
        // The stride 7 and offset 3 give varied values before masking, e.g. at 3 bits, i = 2 gives
        // 17 & 7 = 1.
        for (var i = 0; i < Count; i++)
            values[i] = (i * 7 + 3) & max;
        // The first and last entries get every bit set, so the lowest word and the final, possibly
        // partly filled word are checked at full width.
        values[0] = values[Count - 1] = max;
        return values;
    }

    // Values packed into words of wordBits, LSB first; aligned: no value spans two words.
    private static byte[] Pack(int[] values, int bits, int wordBits, bool aligned, bool bigEndian)
    {
        // Values that fit whole in one word, e.g. 64-bit words at 9 bits hold 7 with 1 bit unused;
        // the unaligned layout does not use this.
        var perWord = aligned ? wordBits / bits : 0;
        // Aligned sizing rounds Count up to whole words (9 bits: (4096 + 6) / 7 = 586). Unaligned
        // sizing rounds the total bits up and adds one word (17 bits: 69632 bits gives 1088 words,
        // then 1089).
        var words = new ulong[aligned ? (Count + perWord - 1) / perWord : (Count * bits + wordBits - 1) / wordBits + 1];
        for (var i = 0; i < Count; i++)
        {
            // First bit of entry i: aligned uses word index times wordBits plus slot times bits (9
            // bits, i = 10: 64 + 3 * 9 = 91); unaligned simply uses i * bits.
            var bit = aligned ? (long)(i / perWord) * wordBits + i % perWord * bits : (long)i * bits;
            // Copies the value bit by bit, lowest value bit into the lowest free bit, so in the
            // unaligned layout a value can run over into the next word.
            for (var b = 0; b < bits; b++, bit++)
                if ((values[i] >> b & 1) != 0)
                    words[bit / wordBits] |= 1UL << (int)(bit % wordBits);
        }
        // For 32-bit words only the low 32 bits are ever set, because bit % wordBits stays below
        // 32, so the uint cast drops nothing.
        var size = wordBits / 8;
        var data = new byte[words.Length * size];
        for (var w = 0; w < words.Length; w++)
        {
            var span = data.AsSpan(w * size, size);
            if (size == 8 && bigEndian) BinaryPrimitives.WriteUInt64BigEndian(span, words[w]);
            else if (size == 8) BinaryPrimitives.WriteUInt64LittleEndian(span, words[w]);
            else BinaryPrimitives.WriteUInt32LittleEndian(span, (uint)words[w]);
        }
        return data;
    }

    private static void AssertReads(int[] values, Func<int, int> read)
    {
        Assert.Equal(values[0], read(0));
        Assert.Equal(values[Count - 1], read(Count - 1));
        for (var i = 0; i < Count; i++)
            Assert.Equal(values[i], read(i));
    }

    /// <summary>
    /// The widths include ones that divide 64 evenly (1, 2, 4, 8, 16) and ones that leave spare
    /// bits in each word (3, 5, 9, 10, 12, 17).
    /// </summary>
    [Theory]
    [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(8)]
    [InlineData(9)] [InlineData(10)] [InlineData(12)] [InlineData(16)] [InlineData(17)]
    public void EveryAccessorReadsBackWhatWasPacked(int bits)
    {
        var values = Values(bits);
        var longs = Pack(values, bits, 64, true, true);
        var ints = Pack(values, bits, 32, true, false);
        var unaligned = Pack(values, bits, 64, false, true);

        // Each accessor table is indexed by bit width and reads the 64-bit aligned big-endian
        // bytes in longs.
        AssertReads(values, i => BitPackedArrayAccessor.AlignedBigEndianInt64Func[bits](longs, i));
        AssertReads(values, i => BitPackedArrayAccessor.AlignedBigEndianInt64Intf[bits].GetItem(longs, i));
        AssertReads(values, i => BitPackedArrayAccessor.IndexedAlignedBigEndianInt64[bits].GetItem(longs, i));
        // The _9 table covers widths up to 9 and the _17 table the wider ones, chosen here by
        // bits.
        if (bits <= 9) AssertReads(values, i => BitPackedArrayAccessor.IndexedAlignedBigEndianInt64_9[bits].GetItem(longs, i));
        else AssertReads(values, i => BitPackedArrayAccessor.IndexedAlignedBigEndianInt64_17[bits].GetItem(longs, i));
        AssertReads(values, i => BitPackedArrayAccessor.AlignedLittleEndianInt32Func[bits](ints, i));
        AssertReads(values, i => BitPackedArrayAccessor.AlignedLittleEndianInt32Intf[bits].GetItem(ints, i));
        AssertReads(values, i => BitPackedArrayAccessor.IndexedLittleEndianInt32[bits].GetItem(ints, i));
        AssertReads(values, i => BitPackedArrayAccessor.LittleEndianInt32[bits].GetItem(ints, i));
        // The unaligned accessor takes the width as an argument instead of being picked from a
        // table.
        AssertReads(values, i => BasicUnalignedBigEndianInt64Accessor.GetItem(unaligned, i, bits));
        // The 32-bit word count must match Pack's, e.g. 3 bits: 10 values a word, (4096 + 9) / 10
        // = 410 words, ints.Length 1640 / 4 = 410.
        Assert.Equal(ints.Length / 4, AlignedLittleEndianInt32Accessor.GetInt32ArrayLength(Count, bits));
    }

    [Fact]
    public void HytaleAccessorsReadBytesNibblesAndBigEndianShorts()
    {
        var nibbles = Values(4);
        var packed = new byte[Count / 2];
        // Two entries per byte with the even index in the high nibble; values 15 and 10 at indices
        // 0 and 1 make byte 0xFA.
        for (var i = 0; i < Count; i += 2)
            packed[i / 2] = (byte)(nibbles[i] << 4 | nibbles[i + 1]);
        AssertReads(nibbles, i => BitPackedArrayAccessor.HytaleHalfByteAccessor.GetItem(packed, i));

        var bytes = Values(8);
        // One byte per entry.
        var byteData = bytes.Select(b => (byte)b).ToArray();
        AssertReads(bytes, i => BitPackedArrayAccessor.HytaleByteAccessor.GetItem(byteData, i));

        var shorts = Values(16);
        var shortData = new byte[Count * 2];
        // Two bytes per entry, high byte first.
        for (var i = 0; i < Count; i++)
            BinaryPrimitives.WriteUInt16BigEndian(shortData.AsSpan(i * 2), (ushort)shorts[i]);
        AssertReads(shorts, i => BitPackedArrayAccessor.HytaleShortAccessor.GetItem(shortData, i));
    }
}
