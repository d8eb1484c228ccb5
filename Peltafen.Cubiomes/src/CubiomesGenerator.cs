/*
 * Wraps a native cubiomes biome generator for one seed, dimension and game version. The
 * constructor allocates the native generator, configures it for a version picked from major, minor
 * and patch numbers, then applies the seed and dimension. After that, callers can query single
 * biomes or fill a buffer sized by GetBiomeBufferLength. The native handle is held in one field
 * and released by Dispose or, if Dispose is never called, by the finalizer.
 */
using System;
using CubiomesSharp;

namespace Peltafen.Cubiomes;

public class CubiomesGenerator : IDisposable
{
    /// <summary>
    /// Native generator handle, passed to every native query and passed by reference to Free; it is
    /// used from the constructor until released.
    /// </summary>
    private CubiomesSharp.Generator _generator;

    public CubiomesGenerator(ulong seed, string worldType, int versionMajor, int versionMinor, int versionPatch = int.MaxValue)
    {
        // Only the exact ids for the nether and the end select those dimensions; any other string,
        // including null, falls back to the overworld.
        var dimType = (worldType == "minecraft:the_nether") ? CubiomesSharp.LibraryImports.Dimension.DIM_NETHER : (
            (worldType == "minecraft:the_end") ? CubiomesSharp.LibraryImports.Dimension.DIM_END : CubiomesSharp.LibraryImports.Dimension.DIM_OVERWORLD
        );

        _generator = CubiomesSharp.LibraryImports.LibCubiomes.AllocGenerator();

        var version = GetMcVersion(versionMajor, versionMinor, versionPatch);
        // Setup has to come before ApplySeed, because seeding works on a generator that is already
        // configured for a version; the flags argument is 0.
        CubiomesSharp.LibraryImports.LibCubiomes.SetupGenerator(_generator, version, 0);

        // The unsigned seed is converted to long, so in an unchecked context a seed above
        // long.MaxValue becomes a negative value with the same bits.
        CubiomesSharp.LibraryImports.LibCubiomes.ApplySeed(_generator, dimType, (long)seed);
    }

    /// <summary>
    /// Maps the numbers to the library's version enum. A negative major or minor means the newest
    /// version, major 1 is matched by minor and, for 1.16, 1.19 and 1.21, also by patch, and
    /// anything else yields MC_UNDEF. With the default patch of int.MaxValue, 1.16 gives MC_1_16_5,
    /// 1.19 gives MC_1_19_4 and 1.21 gives MC_NEWEST.
    /// </summary>
    private CubiomesSharp.LibraryImports.McVersion GetMcVersion(int versionMajor, int versionMinor, int versionPatch)
    {
        if (versionMajor < 0)
        {
            return CubiomesSharp.LibraryImports.McVersion.MC_NEWEST;
        }
        else if (versionMajor == 1)
        {
            if (versionMinor < 0)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_NEWEST;
            }
            else if (versionMinor == 0)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_0;
            }
            else if (versionMinor == 1)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_1;
            }
            else if (versionMinor == 2)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_2;
            }
            else if (versionMinor == 3)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_3;
            }
            else if (versionMinor == 4)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_4;
            }
            else if (versionMinor == 5)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_5;
            }
            else if (versionMinor == 6)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_6;
            }
            else if (versionMinor == 7)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_7;
            }
            else if (versionMinor == 8)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_8;
            }
            else if (versionMinor == 9)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_9;
            }
            else if (versionMinor == 10)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_10;
            }
            else if (versionMinor == 11)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_11;
            }
            else if (versionMinor == 12)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_12;
            }
            else if (versionMinor == 13)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_13;
            }
            else if (versionMinor == 14)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_14;
            }
            else if (versionMinor == 15)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_15;
            }
            else if (versionMinor == 16)
            {
                // Patches 0 to 4 use MC_1_16_1, and patches 5 and above use MC_1_16_5.
                if (versionPatch < 5)
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_16_1;
                }
                else
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_16_5;
                }
            }
            else if (versionMinor == 17)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_17;
            }
            else if (versionMinor == 18)
            {
                return CubiomesSharp.LibraryImports.McVersion.MC_1_18;
            }
            else if (versionMinor == 19)
            {
                if (versionPatch <= 2)
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_19_2;
                }
                else
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_19_4;
                }
            }
            else if (versionMinor == 20)
            {
                if (versionPatch >= 6)
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_20_6;
                }
                else
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_20_6;
                }
            }
            else if (versionMinor == 21)
            {
                // For example, 1.21.3 gives MC_1_21_3, 1.21.4 gives MC_1_21_4, and 1.21.5 or any
                // later patch gives MC_NEWEST.
                if (versionPatch <= 3)
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_21_3;
                }
                else if (versionPatch <= 4)
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_1_21_4;
                }
                else
                {
                    return CubiomesSharp.LibraryImports.McVersion.MC_NEWEST;
                }
            }
        }

        return CubiomesSharp.LibraryImports.McVersion.MC_UNDEF;
    }

    /// <summary>
    /// Asks the native library for the minimum number of int entries it needs to generate a range
    /// of this scale and size.
    /// </summary>
    public int GetBiomeBufferLength(int scale, int sx, int sy, int sz)
    {
        return CubiomesSharp.LibraryImports.LibCubiomes.GetMinCacheSize(_generator, scale, sx, sy, sz);
    }

    public int GetBiomeAt(int sx, int sy, int sz)
    {
        // Queries a single position at scale 1, so the coordinates are taken as block coordinates.
        return (int)CubiomesSharp.LibraryImports.LibCubiomes.GetBiomeAt(_generator, 1, sx, sy, sz);
    }

    public void GenerateBiomes(Memory<int> buffer, CubiomesSharp.LibraryImports.CubiomesRange range)
    {
        int requiredLength = GetBiomeBufferLength(range.scale, range.sx, range.sy, range.sz);

        // Rejects short buffers before the native call, since the native code writes into the span
        // up to the length it reported as required.
        if (buffer.Length < requiredLength)
        {
            throw new ArgumentException($"Buffer is too short ({buffer.Length} < {requiredLength})");
        }

        CubiomesSharp.LibraryImports.LibCubiomes.GenBiomes(_generator, buffer.Span, range);
    }

    private void ReleaseUnmanagedResources()
    {
        CubiomesSharp.LibraryImports.LibCubiomes.Free(ref _generator);
    }

    public void Dispose()
    {
        // Suppressing finalization after the release keeps the finalizer from freeing the same
        // handle a second time.
        ReleaseUnmanagedResources();
        GC.SuppressFinalize(this);
    }

    ~CubiomesGenerator()
    {
        // Fallback release for when the object is collected without Dispose having been called.
        ReleaseUnmanagedResources();
    }
}
