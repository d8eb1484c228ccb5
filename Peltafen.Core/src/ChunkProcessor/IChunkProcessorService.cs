/*
 * Accepts batches of ref-counted chunk requests, returns a bool result, and publishes changes in
 * queue length.
 */
using Peltafen.Common;

namespace Peltafen.Core.ChunkProcessor;

public interface IChunkProcessorService : IAsyncDisposable
{
    Task<bool> EnqueueAsync(IReadOnlyCollection<IRef<IChunkProcessorRequest>> requests);

    IObservable<int> QueueLengthChanged { get; }
}
