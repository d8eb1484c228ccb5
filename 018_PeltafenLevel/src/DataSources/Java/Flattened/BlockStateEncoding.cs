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
}
