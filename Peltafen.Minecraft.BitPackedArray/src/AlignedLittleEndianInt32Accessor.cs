/*
 * Reads fixed-width items packed into little-endian 32-bit words, floor(32 / bits) per word, so no
 * item crosses a word boundary; the static helper sizes such an array.
 */
using System;
using System.Buffers.Binary;

namespace Peltafen.Minecraft.BitPackedArray
{
    public class AlignedLittleEndianInt32Accessor : IBitPackedArrayAccessor
    {
        private readonly uint _mask;
        private readonly int _valuesPerInt;

        public AlignedLittleEndianInt32Accessor(int bitsPerValue)
        {
            BitsPerValue = bitsPerValue;
            _mask = (uint)((1 << bitsPerValue) - 1);
            _valuesPerInt = 32 / bitsPerValue;
        }

        public int BitsPerValue { get; }

        /// <summary>
        /// Rounds the word count up: 100 values at 5 bits fit 6 per word, giving 16 full words plus
        /// 1 for the remaining 4 values, so 17.
        /// </summary>
        public static int GetInt32ArrayLength(int valueCount, int bitsPerValue)
        {
            var valuesPerInt = 32 / bitsPerValue;

            var num = valueCount / valuesPerInt;
            if (valueCount % valuesPerInt != 0)
            {
                num++;
            }

            return num;
        }

        public int GetItem(Span<byte> data, int itemIndex)
        {
            var intIndex = itemIndex / _valuesPerInt;
            // At 5 bits, item 13 lies in word 2 (13 / 6) at bit 5 ((13 % 6) * 5), and is read from
            // bytes 8 to 11.
            var bitOffset = (itemIndex % _valuesPerInt) * BitsPerValue;

            var value = BinaryPrimitives.ReadUInt32LittleEndian(
                data.Slice(intIndex << 2, 4));

            return (int)((value >> bitOffset) & _mask);
        }
    }
}
