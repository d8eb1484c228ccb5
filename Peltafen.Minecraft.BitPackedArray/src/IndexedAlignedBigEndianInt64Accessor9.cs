/*
 * Reads 1- to 9-bit items from big-endian 64-bit words through its own 4096-entry table built by
 * the shared InitTable, so item indices must be below 4096.
 */
using System;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class IndexedAlignedBigEndianInt64Accessor9 : IBitPackedArrayAccessor
    {
        private readonly int[] _table;
        private readonly int _mask;

        public IndexedAlignedBigEndianInt64Accessor9(int bitsPerValue)
        {
            _table = new int[4096];

            if (bitsPerValue < 1 || bitsPerValue > 9)
            {
                throw new ArgumentOutOfRangeException(nameof(bitsPerValue));
            }

            _mask = (1 << bitsPerValue) - 1;

            IndexedAlignedBigEndianInt64BitPackedArrayAccessor.InitTable(_table, bitsPerValue);
        }

        public int GetItem(Span<byte> data, int itemIndex)
        {
            var index = _table[itemIndex];
            // The entry's upper bits give the first of two bytes, which are joined big-endian into
            // 16 bits; its low four bits give the right shift.
            return ((data[index >> 4] << 8 |
                data[(index >> 4) + 1]) >> (index & 15)) & _mask;
        }
    }
}
