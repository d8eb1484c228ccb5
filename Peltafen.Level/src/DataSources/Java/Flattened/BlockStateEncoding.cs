namespace Peltafen.Level.DataSources.Java.Flattened;

public enum BlockStateEncoding
{
    /// <summary>
    /// 64bit BE unaligned Bit-packed
    /// </summary>
    UnalignedBigEndian64,

    /// <summary>
    /// Aligns the sections to not exceed 64bit BE
    /// </summary>
    AlignedBigEndian64,

    /// <summary>
    /// Aligns the sections to not exceed 32bit LE
    /// </summary>
    AlignedLittleEndian32,

    /// <summary>
    /// Java sections from data version 2529 on (aligned), and before it (unaligned)
    /// </summary>
    Yzx = AlignedBigEndian64,
    /// <summary>
    /// Zxy and Unaligned share the value of UnalignedBigEndian64, so a comparison against any of
    /// the three matches all of them.
    /// </summary>
    Zxy = UnalignedBigEndian64,
    Unaligned = UnalignedBigEndian64,
}
