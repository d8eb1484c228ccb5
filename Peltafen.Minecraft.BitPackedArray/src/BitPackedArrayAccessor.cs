/*
 * Builds arrays of ready-made readers indexed by bits per value, so callers choose the reader for
 * a packing by its width instead of constructing one. Slot 0 of every array is null, and most
 * arrays run to width 17. The big-endian arrays use the one-, two- and four-bit readers where they
 * exist and table-driven readers otherwise, while the little-endian arrays hold one reader per
 * width. The static constructor fills every array before first use, and the three byte-aligned
 * readers are shared single instances.
 */
using System;

namespace Peltafen.Minecraft.BitPackedArray
{
    public static class BitPackedArrayAccessor
    {
        /// <summary>
        /// It has the same shape as IBitPackedArrayAccessor.GetItem, so any accessor's GetItem
        /// method can be stored in the arrays below.
        /// </summary>
        public delegate int ArrayAccessorFunc(Span<byte> data, int itemIndex);

        /// <summary>
        /// Indexed by bits per value: widths 1, 2 and 4 get the specialised readers, and every
        /// other width gets the general table-driven reader.
        /// </summary>
        public static ArrayAccessorFunc[] AlignedBigEndianInt64Func;
        public static ArrayAccessorFunc[] AlignedLittleEndianInt32Func;

        /// <summary>
        /// Like the delegate array, except that widths 3 and 5 to 9 use the two-byte reader and
        /// widths 10 to 17 use the three-byte reader.
        /// </summary>
        public static IBitPackedArrayAccessor[] AlignedBigEndianInt64Intf;
        public static IBitPackedArrayAccessor[] AlignedLittleEndianInt32Intf;

        public static IndexedAlignedBigEndianInt64BitPackedArrayAccessor[] IndexedAlignedBigEndianInt64;

        /// <summary>
        /// The length is 10, so only widths 1 to 9 have a slot.
        /// </summary>
        public static IndexedAlignedBigEndianInt64Accessor9[] IndexedAlignedBigEndianInt64_9;
        /// <summary>
        /// Only slots 10 to 17 are filled; the lower slots stay null because this reader rejects
        /// widths under 10.
        /// </summary>
        public static IndexedAlignedBigEndianInt64Accessor17[] IndexedAlignedBigEndianInt64_17;

        public static IndexedAlignedLittleEndianInt32Accessor[] IndexedLittleEndianInt32;


        /// <summary>
        /// Holds the same kind of reader as AlignedLittleEndianInt32Intf, but typed concretely so
        /// that BitsPerValue can be read.
        /// </summary>
        public static AlignedLittleEndianInt32Accessor[] LittleEndianInt32;

        public static HytaleByteAccessor HytaleByteAccessor = new HytaleByteAccessor();
        public static HytaleHalfByteAccessor HytaleHalfByteAccessor = new HytaleHalfByteAccessor();
        public static HytaleShortAccessor HytaleShortAccessor = new HytaleShortAccessor();


        static BitPackedArrayAccessor()
        {
            AlignedBigEndianInt64Func = new ArrayAccessorFunc[18];
            AlignedLittleEndianInt32Func = new ArrayAccessorFunc[18];

            AlignedBigEndianInt64Intf = new IBitPackedArrayAccessor[18];
            AlignedLittleEndianInt32Intf = new IBitPackedArrayAccessor[18];

            IndexedAlignedBigEndianInt64 = new IndexedAlignedBigEndianInt64BitPackedArrayAccessor[18];
            IndexedAlignedBigEndianInt64_9 = new IndexedAlignedBigEndianInt64Accessor9[10];
            IndexedAlignedBigEndianInt64_17 = new IndexedAlignedBigEndianInt64Accessor17[18];
            IndexedLittleEndianInt32 = new IndexedAlignedLittleEndianInt32Accessor[18];
            LittleEndianInt32 = new AlignedLittleEndianInt32Accessor[18];

            // build all int64 accessors
            for (var i = 1; i < AlignedBigEndianInt64Func.Length; i++)
            {
                AlignedBigEndianInt64Func[i] = i switch
                {
                    1 => new AlignedBigEndianInt64Accessor1Bit().GetItem,
                    2 => new AlignedBigEndianInt64Accessor2Bit().GetItem,
                    4 => new AlignedBigEndianInt64Accessor4Bit().GetItem,
                    _ => new IndexedAlignedBigEndianInt64BitPackedArrayAccessor(i).GetItem,
                };

                // The arms are tested in order, so widths 1, 2 and 4 are matched before the <= 9
                // arm.
                AlignedBigEndianInt64Intf[i] = i switch
                {
                    1 => new AlignedBigEndianInt64Accessor1Bit(),
                    2 => new AlignedBigEndianInt64Accessor2Bit(),
                    4 => new AlignedBigEndianInt64Accessor4Bit(),
                    <= 9 => new IndexedAlignedBigEndianInt64Accessor9(i),
                    _ => new IndexedAlignedBigEndianInt64Accessor17(i),
                };

                if(i < IndexedAlignedBigEndianInt64.Length)
                    IndexedAlignedBigEndianInt64[i] = new IndexedAlignedBigEndianInt64BitPackedArrayAccessor(i);

                if (i < IndexedAlignedBigEndianInt64_9.Length)
                    IndexedAlignedBigEndianInt64_9[i] = new IndexedAlignedBigEndianInt64Accessor9(i);

                if(i >= 10)
                    IndexedAlignedBigEndianInt64_17[i] = new IndexedAlignedBigEndianInt64Accessor17(i);
            }

            // build all int32 accessors
            for (var i = 1; i < AlignedLittleEndianInt32Func.Length; i++)
            {
                AlignedLittleEndianInt32Func[i] = new AlignedLittleEndianInt32Accessor(i).GetItem;
            }

            for (var i = 1; i < AlignedLittleEndianInt32Intf.Length; i++)
            {
                AlignedLittleEndianInt32Intf[i] = new AlignedLittleEndianInt32Accessor(i);
            }

            for (var i = 1; i < IndexedLittleEndianInt32.Length; i++)
            {
                IndexedLittleEndianInt32[i] = new IndexedAlignedLittleEndianInt32Accessor(i);
            }

            for (var i = 1; i < LittleEndianInt32.Length; i++)
            {
                LittleEndianInt32[i] = new AlignedLittleEndianInt32Accessor(i);
            }


        }
    }
}
