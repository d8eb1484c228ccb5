using System.Reflection;
using Peltafen.AvaloniaApp.ExtLib;
using Peltafen.AvaloniaApp.Layers;
using Peltafen.AvaloniaApp.Layers.Slime;
using Peltafen.AvaloniaApp.Services;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Level.DataSources;
using Peltafen.Level.Registry;

namespace Peltafen.Tests.App;

/// <summary>
/// The slime and spawn-marker checks, plus a check that the Bedrock twister matches the reference
/// generator.
/// </summary>
public class LayerTests
{
    /// <summary>
    /// Reads the renderer's non-public IsSlimeChunk by name. If that method is renamed, GetMethod
    /// gives null and the ! makes the test throw, not fail an assertion.
    /// </summary>
    private static bool IsSlime(SlimeChunkImageTileRenderer r, ChunkPoint p) =>
        (bool)typeof(SlimeChunkImageTileRenderer).GetMethod("IsSlimeChunk", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(r, [p])!;

    [Fact]
    public void JavaSlimeChunksAreTheOnesJavaRandomPicksForTheSeed()
    {
        const long seed = 12345;
        using var renderer = new SlimeChunkImageTileRenderer(WorldType.Java, seed, Serilog.Core.Logger.None);
        var marked = 0;
        for (var x = -16; x < 16; x++)
        for (var z = -16; z < 16; z++)
        {
            // Java: seed + (int)(x*x*0x4c1906) + (int)(x*0x5ac0db) + (int)(z*z)*0x4307a7L + (int)(z*0x5f24f) ^ 0x3ad8025fL
            var s = seed + unchecked(x * x * 0x4c1906) + unchecked(x * 0x5ac0db) + (long)unchecked(z * z) * 0x4307a7L + unchecked(z * 0x5f24f) ^ 0x3ad8025fL;
            var expected = new JavaRandom((ulong)s).NextInt(10) == 0;
            Assert.Equal(expected, IsSlime(renderer, new ChunkPoint(x, z)));
            marked += expected ? 1 : 0;
        }

        // 1024 chunks at one in ten gives about 102.
        Assert.InRange(marked, 60, 150); // about one chunk in ten
    }

    [Fact]
    public void BedrockTwisterIsMt19937()
    {
        // The reference generator's first outputs for its default seed and for seed 1.
        Assert.Equal(3499211612u, new MersenneTwister().genrand_int32());
        var mt = new MersenneTwister();
        mt.init_genrand(1);
        Assert.Equal(1791095845u, mt.genrand_int32());
    }

    [Fact]
    public async Task SpawnMarkerStandsAtTheSpawnBlock()
    {
        await using var world = (await World.GetWorldAsync(LevelScreenTests.JavaWorldPath(), Serilog.Core.Logger.None, default))!;
        await using var dimension = await world.GetDimensionAsync(world.EnumDimensionIds().First(), default);
        var spawn = world.Properties.SpawnPosition!.Value;
        var marker = Assert.Single(MarkersLayer.CreateSpawn("spawn", world, dimension, new MarkerImageProvider()).Markers);
        // The marker stands at the centre of the spawn block, hence the +0.5 on each axis.
        Assert.Equal(new Avalonia.Point(spawn.X + 0.5, spawn.Z + 0.5), marker.ContentLocation);
    }
}
