/*
 * Reads 1- to 17-bit items packed into little-endian 32-bit words, where no item crosses a word
 * boundary, using a 4096-entry table of byte positions and shifts built per instance. Widths up to
 * 9 read a two-byte window and wider items a three-byte window, assembled low byte first, so item
 * indices must be below 4096.
 */
using System;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class IndexedAlignedLittleEndianInt32Accessor : IBitPackedArrayAccessor
    {
        private readonly int[] _table;
        private readonly int _mask;
        private readonly bool threebytes;

        public IndexedAlignedLittleEndianInt32Accessor(int bitsPerValue)
        {
            _table = new int[4096];

            if (bitsPerValue < 1 || bitsPerValue > 17)
            {
                throw new ArgumentOutOfRangeException(nameof(bitsPerValue));
            }

            _mask = (1 << bitsPerValue) - 1;

            InitTable(_table, bitsPerValue);
            threebytes = bitsPerValue > 9;
        }
        /// <summary>
        /// Each entry is the offset of the window's first byte times 16 plus a right shift. For
        /// example, at 5 bits item 5 starts at bit 25 of word 0. Its byte offset of 3 is clamped to
        /// 2 so the two-byte window stays within the word, which leaves a shift of 9.
        /// </summary>
        public static void InitTable(int[] table, int bitsPerValue)
        {
            var valuesPerInt = 32 / bitsPerValue;

            var byteCount = bitsPerValue > 9 ? 3 : 2;


            for (int i = 0; i < table.Length; i++)
            {
                var intIndex = i / valuesPerInt;

                var itemIndex = i % valuesPerInt;
                var bitsPerValueEncodedSize = (itemIndex * bitsPerValue);
                var byteOffset = bitsPerValueEncodedSize / 8;

                if (byteOffset > 4 - byteCount) byteOffset = 4 - byteCount;

                var shift = bitsPerValueEncodedSize - (byteOffset *8);
                var index = byteOffset;

                table[i] = ((intIndex << 2) | index) << 4 | shift;
            }
        }

        public int GetItem17(Span<byte> data, int itemIndex)
        {
            var index = _table[itemIndex];
            // The bytes are read in reverse of the big-endian reader, so the lowest-addressed byte
            // becomes the least significant byte of the window.
            return ((data[(index >> 4) + 2] << 16 |
                data[(index >> 4) + 1] << 8 |
                data[index >> 4]) >> (index & 15)) & _mask;
        }

        public int GetItem9(Span<byte> data, int itemIndex)
        {
            var index = _table[itemIndex];
            return ((data[(index >> 4) + 1] << 8 |
                data[index >> 4]) >> (index & 15)) & _mask;
        }

        public int GetItem(Span<byte> data, int itemIndex)
        {
            if (threebytes) return GetItem17(data, itemIndex);
            return GetItem9(data, itemIndex);
        }
    }
}
