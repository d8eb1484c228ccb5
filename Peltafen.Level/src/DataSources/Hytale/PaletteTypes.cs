namespace Peltafen.Level.DataSources.Hytale;

/// <summary>Palette kinds of Hytale block and fluid sections (the byte before the palette).</summary>
public static class PaletteTypes
{
    /// <summary>
    /// Stored kind bytes are compared against these values, so never renumber them.
    /// </summary>
    public const int Empty = 0;
    public const int HalfByte = 1;
    public const int Byte = 2;
    public const int Short = 3;
}
