/*
 * Queues chunk-processing requests and runs them region by region across a world dimension,
 * loading each region once and feeding every chunk in it to all jobs that cover it. Requests enter
 * through EnqueueAsync, which wraps them as jobs in a shared queue guarded by one semaphore and
 * wakes a background loop started by the constructor. The loop picks one region at a time,
 * preferring the current group and regions shared by already running jobs, and posts it to a
 * bounded dataflow block. Each region's chunks go to a second bounded block that is also throttled
 * by a static semaphore shared by all instances. When a region ends, jobs with no regions left are
 * finished and the loop is woken again.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks.Dataflow;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Nito.AsyncEx;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Signals;
using Serilog;
using Peltafen.Allocation;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Core.ChunkProcessor;

public class RegionChunkProcessorService : IChunkProcessorService, IAsyncDisposable
{

    public RegionChunkProcessorService(
        IWorldDimension worldDimension,
        IWorldRegistry registry,
        WorldMetrics worldMetrics,
        ILogger logger,
        RegionChunkProcessorServiceOptions? options = null
    )
    {
        _worldDimension = worldDimension;
        _registry = registry;
        _worldMetrics = worldMetrics;
        Logger = logger.ForContext("SourceContext", "ChunkProcessor");
        QueueLengthChanged = _queueLengthChanged.AsObservable();

        _cancellationTokenSource = new CancellationTokenSource();
        _options = options ?? new RegionChunkProcessorServiceOptions();
        // The loop runs synchronously up to its first await, so CreateRegionActionBlock reads
        // _options here; _options must be assigned before this call.
        _processingTask = ProcessingLoopAsync(_cancellationTokenSource.Token);
    }

    private static int _chunkProcessorCount = Environment.ProcessorCount;
    /// <summary>
    /// Static, so the chunk limit applies across every instance of the service together.
    /// </summary>
    private static IRef<SemaphoreSlim> _chunkSemaphore = RefCountable.Create<SemaphoreSlim>(new SemaphoreSlim(_chunkProcessorCount, _chunkProcessorCount)).Value;

    /// <summary>
    /// Example with 8 processors: null, 0 or -2 gives 8, 20 is clamped to 8, and 3 gives 3.
    /// </summary>
    public static void UpdateOptions(int? maxChunkProcessorCount)
    {
        if (maxChunkProcessorCount == null || maxChunkProcessorCount < 1)
        {
            maxChunkProcessorCount = Environment.ProcessorCount;
        }

        _chunkProcessorCount = Math.Clamp(maxChunkProcessorCount.Value, 1, Environment.ProcessorCount);

        // Chunk actions already running captured their own reference to the previous semaphore, so
        // they release the one they waited on. Only regions started after the swap use the new
        // semaphore and the new count.
        var old = _chunkSemaphore;
        _chunkSemaphore = RefCountable.Create<SemaphoreSlim>(new SemaphoreSlim(_chunkProcessorCount, _chunkProcessorCount)).Value;
        old.Dispose();
    }

    public IObservable<int> QueueLengthChanged { get; }

    /// <summary>
    /// Holds each job until every one of its regions has been started. Cancelled jobs are also
    /// removed from it. All access is meant to happen under _jobsSemaphore.
    /// </summary>
    private readonly HashSet<RegionChunkProcessorJob> _queuedJobs = [];
    private readonly SemaphoreSlim _jobsSemaphore = new(1,1);
    private readonly SemaphoreSlim _ioSemaphore = new(1,1);

    private readonly Random _rng = new();

    protected readonly ILogger Logger;

    /// <summary>
    /// Holds one entry per job each time that job's region is dispatched, so a group id can appear
    /// several times. OnFinishedProcessingRegion removes one entry per job, and a group stays
    /// listed while any of its regions is running.
    /// </summary>
    private readonly List<int> _processingGroups = [];
    /// <summary>
    /// Regions currently being processed. SelectRegionToMinimizeProcessingJobCount skips them, so
    /// the same region is never dispatched twice at once.
    /// </summary>
    private readonly List<RegionPoint> _processingRegions = [];
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly Task _processingTask;
    private RegionChunkProcessorServiceOptions _options;
    private readonly IWorldRegistry _registry;
    private readonly IWorldDimension _worldDimension;
    private readonly Signal<int> _queueLengthChanged = new();
    /// <summary>
    /// Set by enqueue and by region completion. The processing loop waits on it when it has nothing
    /// it can dispatch.
    /// </summary>
    private readonly AsyncManualResetEvent _queuedJobsAvailable = new();
    /// <summary>
    /// The group whose jobs are being drained. It stays selected until it has no queued jobs left.
    /// </summary>
    private int? _processingGroup = null;
    private bool _isShutDown = false;
    private WorldMetrics _worldMetrics;
    /// <summary>
    /// Counts every chunk action that got through ProcessChunk without throwing, including chunks
    /// that were absent or failed to load.
    /// </summary>
    public static long TotalProcessedChunks;

    private static int GetMaxCpuCount(int? count, int? defaultValue = null)
    {
        // Example: (6, 4) gives 6, (null, 4) gives 4, and (0) with no default gives
        // Environment.ProcessorCount.
        return count is { } c and > 0 ? c : defaultValue ?? Environment.ProcessorCount;
    }

    public async Task ShutdownAsync()
    {
        // Setting the flag first makes later EnqueueAsync calls reject their requests instead of
        // queueing them.
        _isShutDown = true;
        await _cancellationTokenSource.CancelAsync().ConfigureAwait(false);
        try
        {
            // Cancellation makes the loop throw OperationCanceledException from its wait. Its
            // finally step has already drained the region block, so the failure is only swallowed
            // here.
            await _processingTask.ConfigureAwait(false);
        }
        catch
        {
            //ignored
        }
        // Jobs still queued after the loop stops are finished here so their requests are
        // completed.
        await FlushQueueAsync().ConfigureAwait(false);
    }

    internal static async ValueTask DisposeAsync(IDisposable resource)
    {
        if (resource is IAsyncDisposable resourceAsyncDisposable)
        {
            await resourceAsyncDisposable.DisposeAsync().ConfigureAwait(false);
        }
        else
        {
            resource.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Shutdown comes first so the loop and every region action have stopped before the
        // semaphores they use are disposed. The world dimension is disposed last as well, so the
        // service owns it.
        await ShutdownAsync().ConfigureAwait(false);
        await DisposeAsync(_jobsSemaphore).ConfigureAwait(false);
        await DisposeAsync(_ioSemaphore).ConfigureAwait(false);
        await DisposeAsync(_queueLengthChanged).ConfigureAwait(false);
        await DisposeAsync(_cancellationTokenSource).ConfigureAwait(false);
        await _worldDimension.DisposeAsync().ConfigureAwait(false);
    }

    public async Task<bool> EnqueueAsync(IReadOnlyCollection<IRef<IChunkProcessorRequest>> requests)
    {
        using (await _jobsSemaphore.LockAsync().ConfigureAwait(false))
        {
            if (_isShutDown)
            {
                // After shutdown, requests are completed immediately and false is returned instead
                // of queueing them.
                foreach (var request in requests)
                {
                    await request.Item.DoneAsync().ConfigureAwait(false);
                }

                return false;
            }

            // Every request is checked before any is added, so a single empty rectangle rejects
            // the whole batch.
            if (requests.Any(request => request.Item.ChunkRect.IsEmpty))
            {
                throw new ArgumentException("request.ChunkRect is empty", nameof(requests));
            }

            foreach (var r in requests)
            {
                _queuedJobs.Add(new RegionChunkProcessorJob(r));
            }
        }
        // Set outside the lock. A set that arrives while the loop is draining is kept and causes
        // one more pass.
        _queuedJobsAvailable.Set();

        return true;
    }

    private ChunkLoaderOptions ChunkLoaderInit(IList<RegionChunkProcessorJob> jobs)
    {
        var loaderOptions = new ChunkLoaderOptions();
        // Every job may add its needs to the one shared options object, so a chunk is loaded once
        // with the combined options.
        for (var inx = 0; inx < jobs.Count; inx++)
        {
            var job = jobs[inx];
            job.Request.Item.ChunkLoaderInit(loaderOptions);
        }

        return loaderOptions;
    }

    private ActionBlock<(RegionPoint, IList<RegionChunkProcessorJob>)> CreateRegionActionBlock(CancellationToken cancellationToken)
    {
        var actionBlock = new ActionBlock<(RegionPoint, IList<RegionChunkProcessorJob>)>(async x =>
        {
            var (r, jobs) = x;
            try
            {
                // Regions absent from the dimension are skipped, but their jobs still pass through
                // OnFinishedProcessingRegion so they can finish.
                if (_worldDimension.Regions.HasRegion(r))
                {
                    await ProcessRegion(r, jobs).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                await OnFinishedProcessingRegion(r, jobs).ConfigureAwait(false);
                (jobs as IDisposable)?.Dispose();
            }
        }, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = GetMaxCpuCount(_options.MaxRegionProcessorCount, 4), BoundedCapacity = GetMaxCpuCount(_options.MaxRegionProcessorCount, 4),
            CancellationToken = CancellationToken.None
        });
        return actionBlock;
    }

    private async Task<(RegionPoint Region, IList<RegionChunkProcessorJob> Jobs)?> FetchNextRegionToProcess()
    {
        await _jobsSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // The lock is held for the whole selection, so the queue and the processing lists
            // change together.
            if (_queuedJobs.Count == 0)
            {
                return null;
            }

            await RemoveCanceledJobsFromQueueAsync().ConfigureAwait(false);

            if (_queuedJobs.Count == 0)
            {
                _queueLengthChanged.OnNext(0);
                return null;
            }

            // ToList materialises the lazy selection while the lock is still held.
            var jobs = GetNextRegionToProcessMemoryOptimized(out var region).ToList();
            if (jobs.Count == 0)
            {
                return null;
            }

            // A job leaves the queue once its last region is started, but it is still tracked
            // through RegionsToFinish until that region ends.
            foreach (var job in jobs)
            {
                Interlocked.Increment(ref job.Processing);
                job.RegionsToStart.Remove(region);
                if (job.RegionsToStart.Count == 0)
                {
                    _queuedJobs.Remove(job);
                }

                var inx = _processingGroups.IndexOf(job.Request.Item.GroupId);
                if (inx >= 0)
                {
                    // Inserting next to the existing entry adds another occurrence of the group,
                    // so the list works as a count per group.
                    _processingGroups.Insert(inx, job.Request.Item.GroupId);
                }
                else
                {
                    _processingGroups.Add(job.Request.Item.GroupId);
                }
            }

            _processingRegions.Add(region);

            // The notification is posted to the thread pool so observers do not run while the lock
            // is held.
            _ = Task.Run(() => _queueLengthChanged.OnNext(_queuedJobs.Count));

            return (region, jobs);
        }
        finally
        {
            _jobsSemaphore.Release();
        }
    }

    private async Task FlushQueueAsync()
    {
        List<RegionChunkProcessorJob> jobs;
        using (await _jobsSemaphore.LockAsync().ConfigureAwait(false))
        {
            // The queue is copied and cleared under the lock. Finish is then called outside it,
            // and any exception is ignored so every job gets its turn.
            jobs = _queuedJobs.ToList();
            _queuedJobs.Clear();
        }

        foreach (var job in jobs)
        {
            try
            {
                await job.Finish().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        _queuedJobs.Clear();
    }

    private IEnumerable<KeyValuePair<RegionPoint, ICollection<RegionChunkProcessorJob>>> GetJobsByRegion(IReadOnlyCollection<RegionChunkProcessorJob> jobs)
    {
        // Pairs each distinct region still to be started with the jobs that need it.
        return jobs.SelectMany(j => j.RegionsToStart).Distinct().Select(region =>
            new KeyValuePair<RegionPoint, ICollection<RegionChunkProcessorJob>>(
                region,
                jobs.Where(j => j.RegionsToStart.Contains(region)).ToList()
            ));
    }

    private int GetNextGroupToProcess()
    {
        // Groups already running that still have queued jobs are preferred, and the one with the
        // fewest queued jobs is picked, so it drains soonest.
        var matchingGroups = _processingGroups.Where(g => (
                _queuedJobs.Any(j => j.Request.Item.GroupId == g)
            )).Distinct().ToList();

        if (matchingGroups.Count == 0)
        {
            // With no running group, the bounds of all queued regions are accumulated starting
            // from a default RegionRect. The group chosen is that of the job whose nearest region
            // lies closest to their centre.
            var queuedRegionsBoundingRect = _queuedJobs.SelectMany(j => j.RegionsToStart).Aggregate(
                new RegionRect(),
                (rect, point) => RegionRect.BoundsRectOf(rect, new RegionRect(point.X, point.Z, 1, 1))
            );
            var queuedRegionsBoundingCenter = queuedRegionsBoundingRect.Center;

            return _queuedJobs.MinBy(j => j.RegionsToStart.Min(s => s.DistanceTo(queuedRegionsBoundingCenter))).Request.Item.GroupId;
        }
        return matchingGroups.MinBy(g => _queuedJobs.Count(j => j.Request.Item.GroupId == g));
    }

    private IEnumerable<RegionChunkProcessorJob> GetNextRegionToProcessMemoryOptimized(out RegionPoint region)
    {
        // The current group is kept until none of its jobs is queued, then a new one is chosen.
        // This runs only after the caller has checked that the queue is not empty.
        if (_processingGroup == null || !_queuedJobs.Any(j => j.Request.Item.GroupId == _processingGroup.Value))
        {
            _processingGroup = GetNextGroupToProcess();
        }

        var jobs = _queuedJobs.Where(j => j.Request.Item.GroupId == _processingGroup);

        return SelectRegionToMinimizeProcessingJobCount(jobs, out region);
    }

    #region RegionMemoryUtils

    public static class MemoryUtils
    {
        /// <summary>
        /// Copies the input first, so the source memory is left unchanged.
        /// </summary>
        public static Memory<int> Distinct(ReadOnlyMemory<int> memory)
        {
            return InplaceDistinct(memory.ToArray());
        }

        /// <summary>
        /// Compacts first occurrences to the front in their original order and returns that prefix;
        /// the rest of the buffer is left overwritten. Example: [3,1,3,2,1] becomes [3,1,2] with
        /// length 3. The search over the prefix makes this quadratic, so it suits short lists.
        /// </summary>
        public static Memory<int> InplaceDistinct(Memory<int> memory)
        {
            if (memory.Length == 0)
            {
                return memory;
            }
            var span = memory.Span;
            var insertionPoint = 1;
            for (var i = 1; i < span.Length; i++)
            {
                var val = span[i];
                var found = span[..insertionPoint].IndexOf(val);
                if (found < 0)
                {
                    // Not the same, insert
                    span[insertionPoint] = val;
                    insertionPoint++;
                }
            }

            return memory[..insertionPoint];
        }
    }

    #endregion

    private async Task OnFinishedProcessingRegion(RegionPoint regionPoint, IEnumerable<RegionChunkProcessorJob> jobs)
    {
        var finishedJobs = new List<RegionChunkProcessorJob>();
        await _jobsSemaphore.WaitAsync().ConfigureAwait(false);
        try
        {
            // Releasing the region here makes it selectable again on the next fetch.
            _processingRegions.Remove(regionPoint);

            foreach (var job in jobs)
            {
                _processingGroups.Remove(job.Request.Item.GroupId);
                var processing = Interlocked.Decrement(ref job.Processing);
                // A job is finished once its last region ends. A cancelled job that is no longer
                // queued is finished early once none of its regions is still running, which covers
                // jobs that RemoveCanceledJobsFromQueueAsync dropped while they were running.
                job.RegionsToFinish.Remove(regionPoint);
                if (job.RegionsToFinish.Count == 0)
                {
                    _queuedJobs.Remove(job);
                    finishedJobs.Add(job);
                }
                else if (job.Request.Item.CtsToken.IsCancellationRequested && !_queuedJobs.Contains(job) && processing == 0)
                {
                    finishedJobs.Add(job);
                }
            }
        }
        finally
        {
            _jobsSemaphore.Release();
        }

        // Finish calls run in parallel and outside the lock. Cancellation exceptions are not
        // logged.
        await Task.WhenAll(finishedJobs.Select(job => Task.Run(async () =>
        {
            try
            {
                await job.Finish().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (e is not OperationCanceledException)
                {
                    Logger.Error(e, "Exception " + e.GetType().Name + ": " + e.Message);
                }
            }
        }))).ConfigureAwait(false);

        _queueLengthChanged.OnNext(_queuedJobs.Count);
        // Wakes the loop, because a region that was skipped while this one ran may now be
        // dispatchable.
        _queuedJobsAvailable.Set();
    }

    private async Task PreprocessChunkAsync(IWorldChunk chunk, IList<RegionChunkProcessorJob> jobs, CancellationToken ctsToken)
    {
        using var biomesWriter = new ArrayPoolBufferWriter<int>(256);
        using var statesWriter = new ArrayPoolBufferWriter<int>(256);

        chunk.GetDistinctBiomes(biomesWriter);
        chunk.GetDistinctBlockStates(statesWriter);

        // DangerousGetArray exposes only the written part of each pooled buffer, which is
        // deduplicated in place. The resulting memory is valid only until the writers are disposed
        // at the end of this method.
        Memory<int> biomes = MemoryUtils.InplaceDistinct(biomesWriter.DangerousGetArray()), states = MemoryUtils.InplaceDistinct(statesWriter.DangerousGetArray());

        var blocksArray = Allocator<int>.Shared.Rent(states.Length);
        try
        {
            for (int i = 0; i < states.Length; i++)
            {
                blocksArray[i] = _registry.BlockRegistry.GetBlockIndexFromState(states.Span[i]);
            }

            // Several states can map to the same block index, so the mapped list is deduplicated
            // again. It is sliced first because the rented array may be longer than requested.
            Memory<int> blocks = MemoryUtils.InplaceDistinct(blocksArray.AsMemory().Slice(0, states.Length));

            var chunkPreprocessState = new ChunkPreprocessState
            {
                Blocks = blocks,
                BlockStates = states,
                Biomes = biomes,
            };

            List<Task>? pending = null;
            // Tasks that completed successfully right away are not collected, so no list is
            // allocated in the common synchronous case.
            for (var inx = 0; inx < jobs.Count; inx++)
            {
                var job = jobs[inx];
                var task = job.Request.Item.PreprocessChunkAsync(chunk, chunkPreprocessState);
                if (!task.IsCompletedSuccessfully)
                {
                    (pending ??= []).Add(task);
                }
            }

            if (pending is not null)
            {
                if (pending.Count == 1)
                {
                    await pending[0].ConfigureAwait(false);
                }
                else
                {
                    await Task.WhenAll(pending).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            Allocator<int>.Shared.Return(blocksArray, false);
        }
    }

    private async Task ProcessChunk(IWorldRegion dataSource, ChunkPoint c, IList<RegionChunkProcessorJob> jobs, CancellationToken ctsToken)
    {
        ctsToken.ThrowIfCancellationRequested();

        var loaderOptions = ChunkLoaderInit(jobs);
        IWorldChunk? chunk;

        try
        {
            // A null chunk means the chunk is absent, and it is skipped silently.
            chunk = await dataSource.GetChunk(c, loaderOptions, ctsToken).ConfigureAwait(false);
            if (chunk is null)
            {
                return;
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Chunk load error at c{chunk}, {type}: {message}\n{stacktrace}", c, e.GetType().Name, e.Message, e.StackTrace);
            foreach (var job in jobs)
            {
                // The region's chunk list uses the bounds of all job rectangles, so each job is
                // told only about chunks inside its own rectangle.
                if (job.Request.Item.ChunkRect.Contains(c))
                {
                    job.Request.Item.ChunkLoadError(c);
                }
            }

            return;
        }

        try
        {
            // Preprocessing is done once per chunk and its result is shared by all the jobs.
            await PreprocessChunkAsync(chunk, jobs, ctsToken).ConfigureAwait(false);

            for (var inx = 0; inx < jobs.Count; inx++)
            {
                var job = jobs[inx];
                ctsToken.ThrowIfCancellationRequested();
                if (job.Request.Item.ChunkRect.Contains(c))
                {
                    // Another job may have cancelled this region
                    if (!job.Request.Item.CtsToken.IsCancellationRequested)
                    {
                        try
                        {
                            job.Request.Item.ProcessChunk(c, chunk, ctsToken);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "Chunk processing error at c{chunk}, {type}: {message}", c, e.GetType().Name, e.Message);
                        }
                    }
                }
            }
        }
        finally
        {
            // The chunk is disposed after every job has used it, even on cancellation.
            chunk.Dispose();
        }
    }

    private async Task ProcessingLoopAsync(CancellationToken cancellationToken)
    {
        var regionActionBlock = CreateRegionActionBlock(cancellationToken);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Throws OperationCanceledException once cancellation is requested, which ends the
                // loop through the finally step.
                await _queuedJobsAvailable.WaitAsync(cancellationToken).ConfigureAwait(false);
                // Resetting before draining means any enqueue or completion during the drain sets
                // the event again, so no wake-up is lost.
                _queuedJobsAvailable.Reset(); // Will never throw.

                while (true)
                {
                    // Draining stops when nothing is queued or when every candidate region is
                    // already running.
                    var nextRegionJob = await FetchNextRegionToProcess().ConfigureAwait(false);
                    if (nextRegionJob is null)
                    {
                        break;
                    }

                    // Waits while the region block is at capacity, which limits how many regions
                    // are fetched ahead.
                    await regionActionBlock.SendAsync(nextRegionJob.Value, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            regionActionBlock.Complete();
            // Waits for in-flight regions, so their completion handling runs before cancelled jobs
            // are removed.
            await regionActionBlock.Completion.ConfigureAwait(false);

            await RemoveCanceledJobsFromQueueAsync().ConfigureAwait(false);
        }
    }

    private async Task ProcessRegion(RegionPoint r, IList<RegionChunkProcessorJob> jobs)
    {
        var shouldProcess = false;
        // If every job has been cancelled, the region is not even loaded.
        for (var inx = 0; inx < jobs.Count; inx++)
        {
            var job = jobs[inx];
            if (!job.Request.Item.CtsToken.IsCancellationRequested)
            {
                shouldProcess = true;
                break;
            }
        }

        if (!shouldProcess)
        {
            return;
        }

        using var dataSource = await _worldDimension.Regions.GetRegion(r, _cancellationTokenSource.Token).ConfigureAwait(false);
        if (dataSource is null)
        {
            return;
        }

        for (int inx = 0; inx < jobs.Count; inx++)
        {
            await jobs[inx].PrepareAsync().ConfigureAwait(false);
        }

        // The union of all job rectangles decides which stored chunks are read at all.
        var rect = ChunkRect.BoundsRectOf(jobs.Select(j => j.Request.Item.ChunkRect));

        // The rented array has room for every chunk in a region, for example 1024 for 32 chunks
        // per side.
        var chunkArray = Allocator<ChunkPoint>.Shared.Rent(_worldMetrics.ChunksPerRegion * _worldMetrics.ChunksPerRegion);
        int chunkPointCount = 0;
        foreach (var c in dataSource.GetChunkPoints())
        {
            if (rect.Contains(c))
            {
                chunkArray[chunkPointCount++] = c;
            }
        }
        var regionChunkPoints = new ArraySegment<ChunkPoint>(chunkArray, 0, chunkPointCount);
        regionChunkPoints.AsSpan().Sort((a, b) =>
        {
            // For non-negative coordinates, X % 32 / 16 is 0 for 0 to 15 and 1 for 16 to 31, so
            // chunks are ordered by quadrant: first by X half, then by Z half. Example: (3,20) has
            // key (0,1) and sorts before (17,2) with key (1,0). Negative coordinates give 0 or -1
            // because C# remainders keep the sign. Order within a quadrant is not fixed by this
            // comparer.
            int result = Comparer<int>.Default.Compare(a.X % 32 / 16, b.X % 32 / 16);
            if (result == 0)
            {
                result = Comparer<int>.Default.Compare(a.Z % 32 / 16, b.Z % 32 / 16);
            }

            return result;
        });

        using var ctsTokenSource = new CancellationTokenSource();

        async Task ChunkActionAsync(ChunkPoint c)
        {
            // A local reference is kept so the same semaphore is released even if UpdateOptions
            // swaps the shared one meanwhile.
            using var semaphoreRef = _chunkSemaphore.Clone();
            var semaphore = semaphoreRef.Item;
            // The wait is outside the try, so Release runs only after a successful wait. If the
            // token is cancelled, the wait throws and no release is made.
            await semaphore.WaitAsync(ctsTokenSource.Token).ConfigureAwait(false);
            try
            {
                var canProcess = false;
                for (int inx = 0; inx < jobs.Count; inx++)
                {
                    var job = jobs[inx];
                    if (!job.Request.Item.CtsToken.IsCancellationRequested)
                    {
                        canProcess = true;
                        break;
                    }
                }

                if (!canProcess)
                {
                    // Once every job is cancelled, the region-local token is cancelled. This stops
                    // the send loop, skips the remaining chunks and cancels the chunk block.
                    ctsTokenSource.Cancel();
                }

                if (ctsTokenSource.IsCancellationRequested)
                {
                    return;
                }

                await ProcessChunk(dataSource, c, jobs, ctsTokenSource.Token).ConfigureAwait(false);

                Interlocked.Increment(ref TotalProcessedChunks);
            }
            finally
            {
                semaphore.Release();
            }
        }

        var chunkActionBlock = new ActionBlock<ChunkPoint>(ChunkActionAsync, new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = GetMaxCpuCount(_chunkProcessorCount),
            BoundedCapacity = GetMaxCpuCount(_chunkProcessorCount),
            CancellationToken = ctsTokenSource.Token
        });

        // Send all chunk points
        for (int inx = 0; inx < regionChunkPoints.Count; inx++)
        {
            // Stops handing out chunk points once the region has been cancelled.
            if (ctsTokenSource.IsCancellationRequested)
            {
                break;
            }
            await chunkActionBlock.SendAsync(regionChunkPoints[inx]).ConfigureAwait(false);
        }

        // Returned only after the last point was handed to the block.
        Allocator<ChunkPoint>.Shared.Return(regionChunkPoints.Array!, false);

        chunkActionBlock.Complete();
        // If the local token was cancelled, this await throws. The region block's handler absorbs
        // that before completion handling runs.
        await chunkActionBlock.Completion.ConfigureAwait(false);
    }

    private async Task RemoveCanceledJobsFromQueueAsync()
    {
        // In FetchNextRegionToProcess this runs under the jobs lock.
        var canceledJobs = _queuedJobs.Where(j => j.Request.Item.CtsToken.IsCancellationRequested).ToHashSet();
        if (canceledJobs.Count == 0)
        {
            return;
        }

        _queuedJobs.RemoveWhere(j => canceledJobs.Contains(j));

        foreach (var job in canceledJobs)
        {
            // Jobs that still have a region running are only removed from the queue here.
            // OnFinishedProcessingRegion finishes them when their last running region ends.
            if (job.Processing == 0)
            {
                try
                {
                    await job.Finish().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (e is not OperationCanceledException)
                    {
                        Logger.Error(e, "Exception " + e.GetType().Name + ": " + e.Message);
                    }
                }
            }
        }
    }

    private IEnumerable<RegionChunkProcessorJob> SelectRegionToMinimizeProcessingJobCount(IEnumerable<RegionChunkProcessorJob> jobs, out RegionPoint selectedRegion)
    {
        // Regions that are already running are excluded, so no region is processed twice at once.
        var regions =
            jobs.SelectMany(j => j.RegionsToStart)
                .Distinct()
                .Where(a => !_processingRegions.Contains(a));

        var max = int.MinValue;
        var selected = default(RegionPoint);
        foreach (var region in regions)
        {
            // Counts jobs that are already running and also need this region. The region with the
            // highest count is chosen, so it joins existing work rather than starting new jobs.
            // Example: region A with 2 running jobs beats region B with 0. On a tie the first
            // region seen wins because the comparison is strict.
            var count = jobs.Count(j => j.Processing > 0 && j.RegionsToStart.Contains(region));
            if (count > max)
            {
                selected = region;
                max = count;
            }
        }

        selectedRegion = selected;
        // max stays at int.MinValue only when no candidate region exists, and then no jobs are
        // returned.
        if (max == int.MinValue)
        {
            return Enumerable.Empty<RegionChunkProcessorJob>();
        }
        return jobs.Where(j => j.RegionsToStart.Contains(selected));
    }

    private void ThrowWhenShutDown()
    {
        if (_isShutDown)
        {
            throw new InvalidOperationException("RegionChunkProcessorService is shut down");
        }
    }
}
