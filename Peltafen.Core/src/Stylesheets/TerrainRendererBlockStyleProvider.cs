/*
 * Caches an overground and an underground style per block for one dimension, and generates each
 * block's pair at most once between flushes, on the thread pool. EnsureGenerated has to complete
 * for a set of blocks before the two getters are used on them. The getters index the dictionaries
 * directly and throw KeyNotFoundException for a block that has not been generated. Flush empties
 * all three maps, so the next EnsureGenerated generates the styles again.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using Peltafen.Core.Render.Terrain;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Stylesheets;

public class TerrainRendererBlockStyleProvider : ITerrainRendererBlockStyleProvider
{
    readonly ConcurrentDictionary<IBlock, TerrainRendererBlockStyle> _overgroundStyles = new ConcurrentDictionary<IBlock, TerrainRendererBlockStyle>();
    readonly ConcurrentDictionary<IBlock, TerrainRendererBlockStyle> _undergroundStyles = new ConcurrentDictionary<IBlock, TerrainRendererBlockStyle>();
    /// <summary>
    /// Only the Lazy that GetOrAdd stores is ever evaluated; a losing Lazy built under contention
    /// is dropped without running, and ExecutionAndPublication makes concurrent callers share one
    /// task.
    /// </summary>
    readonly ConcurrentDictionary<IBlock, Lazy<Task>> _generators = new ConcurrentDictionary<IBlock, Lazy<Task>>();

    public TerrainRendererBlockStyleProvider(TerrainRendererBlockStylesGenerator generator, string dimensionId)
    {
        Generator = generator;
        DimensionId = dimensionId;
    }

    public string DimensionId { get; }

    public TerrainRendererBlockStylesGenerator Generator { get; }

    public void Flush()
    {
        _generators.Clear();
        _overgroundStyles.Clear();
        _undergroundStyles.Clear();
    }

    public TerrainRendererBlockStyle GetOvergroundStyle(IBlock block)
    {
        return _overgroundStyles[block];
    }

    public TerrainRendererBlockStyle GetUndergroundStyle(IBlock block)
    {
        return _undergroundStyles[block];
    }

    public async Task EnsureGenerated(ReadOnlyMemory<IBlock> blocks)
    {
        Task[] tasks = null;
        for (var i = 0; i < blocks.Length; i++)
        {
            var block = blocks.Span[i];
            if (!_generators.TryGetValue(block, out var lazyGenerator))
            {
                lazyGenerator = _generators.GetOrAdd(block, b => new Lazy<Task>(() =>
                {
                    return Task.Run(() =>
                    {
                        _overgroundStyles.TryAdd(b, Generator.Generate(b, false, DimensionId));
                        _undergroundStyles.TryAdd(b, Generator.Generate(b, true, DimensionId));
                    });
                }, LazyThreadSafetyMode.ExecutionAndPublication));
            }
            
            // Finished generators are skipped; the pooled array is rented only on the first
            // unfinished one, and slot i holds block i's task.
            if (!lazyGenerator.Value.IsCompleted)
            {
                tasks ??= ArrayPool<Task>.Shared.Rent(blocks.Length);
                tasks[i] = lazyGenerator.Value;
            }
        }

        if (tasks != null)
        {
            // Only the first blocks.Length slots count, because Rent may return a larger array;
            // null slots from finished blocks are filtered out, and returning the array with
            // clearing drops the task references.
            await Task.WhenAll(new ArraySegment<Task>(tasks, 0, blocks.Length).Where(t => t is not null)).ConfigureAwait(false);
            ArrayPool<Task>.Shared.Return(tasks, true);
        }
    }
}
