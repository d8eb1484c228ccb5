/*
 * Tracks one request across the regions its chunk rectangle covers, and keeps its own cloned
 * reference to the request. The constructor stores the regions from EnumRegionsZx in one list and
 * copies them into a second, separate list. PrepareAsync and Finish each start their work on the
 * thread pool at most once, however often they are called. The finish work awaits DoneAsync, then
 * disposes the reference and lowers InstanceCount, which the constructor raised.
 */
using Nito.AsyncEx;
using Peltafen.Common;
using Peltafen.Geometry;

namespace Peltafen.Core.ChunkProcessor;

public class RegionChunkProcessorJob
{
	private static int _idGenerator;
	
	public int Id { get; } = Interlocked.Increment(ref _idGenerator);

	private Lazy<Task>? _prepareTask;
	private Lazy<Task>? _finishTask;
	
	public volatile int Processing = 0;

	public RegionChunkProcessorJob(IRef<IChunkProcessorRequest> request)
	{
		Request = request.Clone();
		RegionsToStart = Request.Item.ChunkRect.ToRegionRect(Request.Item.WorldMetrics).EnumRegionsZx().ToList();
		RegionsToFinish = new List<RegionPoint>(RegionsToStart);
		_prepareTask = new Lazy<Task>(() => Task.Run(() => Request.Item.Prepare()), LazyThreadSafetyMode.ExecutionAndPublication);
		_finishTask = new Lazy<Task>(() => Task.Run(async () =>
		{
			try
			{
				await Request.Item.DoneAsync().ConfigureAwait(false);
			}
			finally
			{
				// This runs even when DoneAsync throws, so the cloned reference is released and
				// the count matches the constructor's increment.
				Request.Dispose();
				Interlocked.Decrement(ref InstanceCount);
			}
		}), LazyThreadSafetyMode.ExecutionAndPublication);

		Interlocked.Increment(ref InstanceCount);
	}

	public bool IsFinished { get; private set; }
	public ICollection<RegionPoint> RegionsToStart { get; }
	public ICollection<RegionPoint> RegionsToFinish { get; }
	public IRef<IChunkProcessorRequest> Request { get; }
	public static int InstanceCount;

	public Task PrepareAsync()
	{
		return _prepareTask!.Value;
	}

	public async Task Finish()
	{
		IsFinished = true;

		_ = _finishTask!.Value;
	}
}
