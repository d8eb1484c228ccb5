/*
 * Reads items of 1 to 17 bits packed into big-endian 64-bit words, where no item crosses a word
 * boundary, by looking up each item's byte position and shift in a precomputed 4096-entry table.
 * InitTable builds such tables and is also used by the fixed-width readers. The static constructor
 * builds one table per width, and instances share these tables. GetItem reads a two-byte window
 * for widths up to 9 and a three-byte window above that, so item indices must be below 4096.
 */
using System;
using System.Buffers.Binary;
using System.Linq;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class IndexedAlignedBigEndianInt64BitPackedArrayAccessor : IBitPackedArrayAccessor
    {
        private readonly int[] _table;
        private readonly int _mask;
        private readonly bool threebytes;
        private readonly int _bitsPerValue;

        public static int[][] Tables { get;  }

        static IndexedAlignedBigEndianInt64BitPackedArrayAccessor()
        {
            Tables = Enumerable.Range(1, 17).Select((i) => new int[4096]).ToArray();

            for (var i = 0; i < 17; i++)
                IndexedAlignedBigEndianInt64BitPackedArrayAccessor.InitTable(Tables[i], i + 1);
        }

        public IndexedAlignedBigEndianInt64BitPackedArrayAccessor(int bitsPerValue)
        {
            _table = new int[4096];
            _bitsPerValue = bitsPerValue;

            if (bitsPerValue < 1 || bitsPerValue > 17)
            {
                throw new ArgumentOutOfRangeException(nameof(bitsPerValue));
            }

            _mask = (1 << bitsPerValue) - 1;

            // Instances share the static table for their width instead of using their own.
            _table = Tables[bitsPerValue - 1];

            
            threebytes = bitsPerValue > 9;
        }

        /// <summary>
        /// Each entry packs the offset of the window's first byte times 16 with a right shift below
        /// 16. For example, at 5 bits item 3 sits at bit 15 of long 0, and its top bit falls in
        /// byte 2 counting from the low end. The two-byte window is therefore big-endian bytes 5
        /// and 6, with a shift of 7.
        /// </summary>
        public static void InitTable(int[] table, int bitsPerValue)
        {
            var valuesPerLong = 64 / bitsPerValue;

            var byteCount = bitsPerValue > 9 ? 3 : 2;


            for (int i = 0; i < table.Length; i++)
            {
                var longIndex = i / valuesPerLong;

                var itemIndex = i % valuesPerLong;
                var bitOffset = itemIndex * bitsPerValue;
                var byteOffset = (bitOffset + bitsPerValue - 1) >> 3;

                // Raising the offset keeps the window inside the word; without it, item 0 would
                // start the window at byte 7 and read into the next word.
                if (byteOffset < byteCount - 1) byteOffset = byteCount - 1;

                var shift = bitOffset - ((byteOffset - (byteCount - 1)) * 8);
                var index = 7-byteOffset;

                table[i] = ((longIndex << 3) | index) << 4 | shift;

            }
        }

        public int GetItem17(Span<byte> data, int itemIndex)
        {
            var index = _table[itemIndex];
            return ((data[index >> 4] << 16 |
                data[(index >> 4) + 1] << 8 |
                data[(index >> 4) + 2]) >> (index & 15)) & _mask;
        }

        public int GetItem9(Span<byte> data, int itemIndex)
        {
            var index = _table[itemIndex];
            return ((data[index >> 4] << 8 |
                data[(index >> 4) + 1]) >> (index & 15)) & _mask;
        }

        public int GetItem(Span<byte> data, int itemIndex)
        {
            if(threebytes) return GetItem17(data, itemIndex);
            return GetItem9(data, itemIndex);
        }

    }
}
