/*
 * Caches one generated item per integer key and lets callers wait until a set of keys has been
 * generated. EnsureGeneratedAsync starts each key's generator through its GeneratorEntry, which
 * calls back into CreateGeneratorTask. That task runs GenerateEntry on the thread pool, stores the
 * result in _entries and marks the entry finished. GetItem throws for keys whose generation has
 * not finished.
 */
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Peltafen.Common.AsyncProviders
{
    public abstract class AsyncFallbackProviderBase<TItem> : IGeneratorFactory where TItem : class
    {
        private readonly BucketArray<TItem> _entries = new BucketArray<TItem>(256);
        private readonly BucketArray<GeneratorEntry> _generators = new BucketArray<GeneratorEntry>(256);

        /// <summary>
        /// Awaits the first pending task, then starts and awaits each remaining key in turn, so a
        /// later key starts only after the earlier ones have finished.
        /// </summary>
        private async Task EnsureGeneratedAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> keys)
        {
            await uncompletedTask.ConfigureAwait(false);

            for (var i = 0; i < keys.Length; i++)
            {
                var key = keys.Span[i];

                _generators.EnsureBucketCreatedForIndex(key);

                if (_generators[key].IsCompleted)
                {
                    continue;
                }
                await _generators[key].EnsureStarted(this, key).ConfigureAwait(false);
            }
        }

        protected IEnumerable<KeyValuePair<int, TItem>> GetItems()
        {
            return _entries;
        }

        public virtual TItem? GetItem(int key)
        {
            if (!_generators[key].IsCompleted)
            {
                throw new InvalidOperationException($"Item is not generated for key {key} in {GetType().Name}");
            }

            return _entries[key];
        }

        public Task EnsureGeneratedAsync(ReadOnlyMemory<int> keys)
        {
            var keysSpan = keys.Span;
            for (var i = 0; i < keysSpan.Length; i++)
            {
                var key = keysSpan[i];

                _generators.EnsureBucketCreatedForIndex(key);
                var task = _generators[key].EnsureStarted(this, key);

                // Finished keys are skipped without awaiting. The first pending key is either
                // returned as is, when it is the last one, or handed to the fallback with the
                // rest. For keys [3, 7, 9] with 7 pending, the fallback awaits 7 and then handles
                // [9].
                if (!task.IsCompletedSuccessfully)
                {
                    if (i == keysSpan.Length - 1)
                    {
                        return task;
                    }
                    else
                    {
                        return EnsureGeneratedAsyncFallback(task, keys.Slice(i + 1));
                    }
                }
            }

            return Task.CompletedTask;
        }

        public Task CreateGeneratorTask(int key)
        {
            return Task.Run(async () =>
            {
                _entries.EnsureBucketCreatedForIndex(key);

                var entry = await GenerateEntry(key).ConfigureAwait(false);
                // The item is written before Finished sets IsCompleted, so a reader that sees
                // IsCompleted also sees the item. If GenerateEntry throws, Finished is not reached
                // and the faulted task stays stored and is returned to later callers.
                Volatile.Write(ref _entries[key], entry);
                _generators[key].Finished();
            });
        }

        protected abstract Task<TItem?> GenerateEntry(int key);
    }
}
