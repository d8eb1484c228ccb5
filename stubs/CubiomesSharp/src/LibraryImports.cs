// Stand-in for the native cubiomes library (CubiomesSharp binding): not vanilla world generation, but seeded
// cellular noise over coarse cells that picks among real vanilla biome ids of the dimension, so biome maps show
// patches that change with the seed.
namespace CubiomesSharp.LibraryImports;

public enum Dimension { DIM_NETHER = -1, DIM_OVERWORLD = 0, DIM_END = 1 }

public enum McVersion
{
    MC_UNDEF, MC_1_0, MC_1_1, MC_1_2, MC_1_3, MC_1_4, MC_1_5, MC_1_6, MC_1_7, MC_1_8, MC_1_9, MC_1_10, MC_1_11,
    MC_1_12, MC_1_13, MC_1_14, MC_1_15, MC_1_16_1, MC_1_16_5, MC_1_17, MC_1_18, MC_1_19_2, MC_1_19_4, MC_1_20_6,
    MC_1_21_3, MC_1_21_4, MC_NEWEST = MC_1_21_4,
}

public struct CubiomesRange
{
    public int scale;
    public int x, z, sx, sz;
    public int y, sy;
}

public static class LibCubiomes
{
    // ocean, plains, desert, windswept_hills, forest, taiga, swamp, snowy_plains, jungle, deep_ocean, birch_forest, dark_forest, savanna, badlands
    private static readonly int[] Overworld = [0, 1, 2, 3, 4, 5, 6, 12, 21, 24, 27, 29, 35, 37];
    // nether_wastes, soul_sand_valley, crimson_forest, warped_forest, basalt_deltas
    private static readonly int[] Nether = [8, 170, 171, 172, 173];
    // small_end_islands, end_midlands, end_highlands, end_barrens
    private static readonly int[] End = [40, 41, 42, 43];

    public static Generator AllocGenerator() => new();

    public static void SetupGenerator(Generator gen, McVersion version, uint flags) => gen.Version = version;

    public static void ApplySeed(Generator gen, Dimension dim, long seed)
    {
        gen.Dimension = dim;
        gen.Seed = seed;
    }

    public static int GetMinCacheSize(Generator gen, int scale, int sx, int sy, int sz) => sx * Math.Max(sy, 1) * sz;

    public static int GetBiomeAt(Generator gen, int scale, int x, int y, int z) => Biome(gen, (long)x * scale, (long)z * scale);

    // Fills cache[(iy * sz + iz) * sx + ix] for the cells of the range, as cubiomes lays them out.
    public static int GenBiomes(Generator gen, Span<int> cache, CubiomesRange r)
    {
        var sy = Math.Max(r.sy, 1);
        for (var iy = 0; iy < sy; iy++)
            for (var iz = 0; iz < r.sz; iz++)
                for (var ix = 0; ix < r.sx; ix++)
                    cache[(iy * r.sz + iz) * r.sx + ix] = Biome(gen, (long)(r.x + ix) * r.scale, (long)(r.z + iz) * r.scale);
        return 0;
    }

    public static void Free(ref Generator gen) => gen = null;

    // Nearest of the jittered feature points of the surrounding coarse cells decides the biome.
    private static int Biome(Generator gen, long bx, long bz)
    {
        if (gen.Dimension == Dimension.DIM_END && bx * bx + bz * bz < 1000L * 1000L)
            return 9; // the_end
        var biomes = gen.Dimension switch { Dimension.DIM_NETHER => Nether, Dimension.DIM_END => End, _ => Overworld };
        const int cell = 384;
        long cx = (long)Math.Floor(bx / (double)cell), cz = (long)Math.Floor(bz / (double)cell);
        var best = long.MaxValue;
        var biome = biomes[0];
        for (var dz = -1; dz <= 1; dz++)
            for (var dx = -1; dx <= 1; dx++)
            {
                var h = Hash(gen.Seed, cx + dx, cz + dz);
                var px = (cx + dx) * cell + (long)(h & 0xFFFF) * cell / 0x10000;
                var pz = (cz + dz) * cell + (long)((h >> 16) & 0xFFFF) * cell / 0x10000;
                var d = (px - bx) * (px - bx) + (pz - bz) * (pz - bz);
                if (d < best)
                {
                    best = d;
                    biome = biomes[(int)((h >> 32) % (ulong)biomes.Length)];
                }
            }
        return biome;
    }

    private static ulong Hash(long seed, long x, long z)
    {
        var h = (ulong)seed ^ (ulong)x * 0x9E3779B97F4A7C15UL ^ (ulong)z * 0xC2B2AE3D27D4EB4FUL;
        h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
        h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
        return h ^ (h >> 31);
    }
}
