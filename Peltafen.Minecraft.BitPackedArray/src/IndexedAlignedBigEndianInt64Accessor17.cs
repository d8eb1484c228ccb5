/*
 * Reads 10- to 17-bit items from big-endian 64-bit words through its own 4096-entry table built by
 * the shared InitTable, so item indices must be below 4096.
 */
using System;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class IndexedAlignedBigEndianInt64Accessor17 : IBitPackedArrayAccessor
    {
        private readonly int[] _table;
        private readonly int _mask;

        public IndexedAlignedBigEndianInt64Accessor17(int bitsPerValue)
        {
            _table = new int[4096];

            if (bitsPerValue < 1 || bitsPerValue > 17 || bitsPerValue < 10)
            {
                throw new ArgumentOutOfRangeException(nameof(bitsPerValue));
            }

            _mask = (1 << bitsPerValue) - 1;

            IndexedAlignedBigEndianInt64BitPackedArrayAccessor.InitTable(_table, bitsPerValue);
        }

        public int GetItem(Span<byte> data, int itemIndex)
        {
            var index = _table[itemIndex];
            // Each table entry is the offset of the window's first byte times 16 plus a right
            // shift; the three bytes are joined big-endian into one 24-bit value.
            return ((data[index >> 4] << 16 |
                data[(index >> 4) + 1] << 8 |
                data[(index >> 4) + 2]) >> (index & 15)) & _mask;
        }
    }
}
