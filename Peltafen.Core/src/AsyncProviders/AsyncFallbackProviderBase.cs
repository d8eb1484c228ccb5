/*
 * Generates one item per integer key on demand and caches it, starting at most one generation per
 * key, and lets callers wait on a batch of keys. EnsureGenerated starts each key through a
 * GeneratorEntry, which calls back into CreateGeneratorTask. That task stores the item and then
 * marks the entry finished, and only after that does GetItem accept the key.
 */
using Peltafen.Common;

namespace Peltafen.Core.AsyncProviders;

public abstract class AsyncFallbackProviderBase<TItem> : IGeneratorFactory where TItem : class
{
    private readonly BucketArray<TItem> _entries = new(256);

    private readonly BucketArray<GeneratorEntry> _generators = new(256);

    /// <summary>
    /// Reached only from EnsureGenerated, holding the first task that wasn't done. The remaining
    /// keys are started only after that task completes, and then all of them are awaited together.
    /// </summary>
    private async Task EnsureGeneratedAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> keys)
    {
        await uncompletedTask.ConfigureAwait(false);

        Span<Task> tasks = new Task[keys.Length];
        for (var i = 0; i < keys.Length; i++)
        {
            var key = keys.Span[i];
            _generators.EnsureBucketCreatedForIndex(key);
            tasks[i] = _generators[key].EnsureStarted(this, key);
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    protected abstract Task<TItem?> GenerateEntry(int key);

    public IEnumerable<KeyValuePair<int, TItem?>> GetItems()
    {
        return _entries;
    }

    public TItem GetItem(int key)
    {
        if (!_generators[key].IsCompleted)
        {
            throw new InvalidOperationException(
                $"Item is not generated for key {key} in {GetType().Name}");
        }

        return _entries[key]!;
    }

    public Task EnsureGenerated(ReadOnlyMemory<int> keys)
    {
        var keySpan = keys.Span;
        for (var i = 0; i < keySpan.Length; i++)
        {
            var key = keySpan[i];
            _generators.EnsureBucketCreatedForIndex(key);
            var task = _generators[key].EnsureStarted(this, key);
            // Keys that are already done are skipped. For keys [5, 9, 12], with 5 cached and 9
            // pending, control passes to the fallback with 9's task and the slice [12].
            if (task.IsCompletedSuccessfully)
            {
                continue;
            }

            if (i == keySpan.Length - 1)
            {
                return task;
            }

            return EnsureGeneratedAsyncFallback(task, keys[(i + 1)..]);
        }

        return Task.CompletedTask;
    }

    public Task CreateGeneratorTask(int key)
    {
        return Task.Run(async () =>
        {
            _entries.EnsureBucketCreatedForIndex(key);
            var entry = await GenerateEntry(key).ConfigureAwait(false);
            // The item is written before Finished sets the volatile flag, so a reader that sees
            // IsCompleted also sees the item.
            Volatile.Write(ref _entries[key], entry);
            _generators[key].Finished();
        });
    }
}
