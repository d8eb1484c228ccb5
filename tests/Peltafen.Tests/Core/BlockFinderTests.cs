using Peltafen.Common;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Expressions;
using Peltafen.Core.Processing;
using Peltafen.Geometry;

namespace Peltafen.Tests.Core;

public class BlockFinderTests
{
    [Fact]
    public async Task FindsTheDiamondOreOfEachChunk()
    {
        await using var world = await CoreWorld.OpenAsync();
        var hits = new List<(string, int, int, int)>();
        var done = new TaskCompletionSource();
        var expression = ExpressionParser.Parse("minecraft:diamond_ore".AsMemory(), world.World.DefaultNamespace);
        var request = RefCountable.Create<IChunkProcessorRequest>(new BlockFinderChunkProcessorRequest(new BlockRect(0, 0, 32, 32),
            world.World.Registry.BlockRegistry, world.StateEvaluator, expression, world.World.WorldMetrics,
            (_, state, x, z, y) => { lock (hits) hits.Add((state.Block.Name, x, y, z)); },
            _ => { done.SetResult(); return Task.CompletedTask; }, default)).Value;

        await world.Processor.EnqueueAsync([request]);
        await done.Task.WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal([("minecraft:diamond_ore", 8, 12, 8), ("minecraft:diamond_ore", 8, 12, 24), ("minecraft:diamond_ore", 24, 12, 8), ("minecraft:diamond_ore", 24, 12, 24)], hits.Order());
    }
}
