// Stand-in for the native cubiomes library (CubiomesSharp binding): a generator's state (version, dimension, seed).
namespace CubiomesSharp;

public sealed class Generator
{
    public LibraryImports.McVersion Version;
    public LibraryImports.Dimension Dimension;
    public long Seed;
}
