/*
 * Keeps world chunks loaded for callers that register the set of chunk positions they need.
 * HoldChunksAsync records a holder covering those positions. The holder's PreloadAsync passes the
 * holder to the cache's own PreloadAsync, and GetChunk afterwards reads completed load tasks from
 * the holder's ChunkTasks buffer. Each chunk load goes through the region containing it. Before a
 * loaded chunk is returned, its distinct block states, blocks and biomes are collected and
 * resource preparation for them is awaited. QueryActiveHolders reports whether any registered
 * holder still covers a given region.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using Nito.AsyncEx;
using Peltafen.Common;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public partial class ChunkCache(
	IRegionProvider<IWorldRegion> regionProvider,
	IBlockRegistry blockRegistry,
	BlockTagAssociations blockTagAssociations,
	BlockStateTagNameAssociations blockStateTagNameAssociations,
	ITerrainRendererBiomeTintsProvider biomeTintsProvider,
	ITerrainRendererBlockStyleProvider styleProvider,
	IRef<IBlockModelSource> blockModelSource,
	WorldMetrics worldMetrics,
	ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
	IRef<CachingIsometricBlockImageSource> cachingBlockImageSource,
	IRef<IBlockModelQuadSource> blockModelQuadSource) : IAsyncDisposable
{
	/// <summary>
	/// Every holder handed out by HoldChunksAsync; it is added to under _holderLock and scanned by
	/// QueryActiveHolders.
	/// </summary>
	private readonly List<ChunkCacheHolder> _holders = [];

	private readonly IRegionProvider<IWorldRegion> _regionProvider = regionProvider;
	private readonly ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
	private readonly IBlockRegistry _blockRegistry = blockRegistry;
	private readonly BlockTagAssociations _blockTagAssociations = blockTagAssociations;
	private readonly BlockStateTagNameAssociations _blockStateTagNameAssociations = blockStateTagNameAssociations;
	private readonly ITerrainRendererBiomeTintsProvider _biomeTintsProvider = biomeTintsProvider;
	private readonly ITerrainRendererBlockStyleProvider _styleProvider = styleProvider;
	private readonly IRef<IBlockModelSource> _blockModelSource = blockModelSource.Clone();
	private readonly WorldMetrics _worldMetrics = worldMetrics;
	private readonly IRef<CachingIsometricBlockImageSource> _cachingBlockImageSource = cachingBlockImageSource.Clone();
	private readonly IRef<IBlockModelQuadSource> _blockModelQuadSource = blockModelQuadSource;
	/// <summary>
	/// Region cache keyed by region position; values may be null, so a present key does not by
	/// itself mean a loaded region.
	/// </summary>
	private readonly ConcurrentDictionary<RegionPoint, IRef<IWorldRegion>?> _regions = new();
	/// <summary>
	/// Chunk loads take the reader side, so several loads can run at once, and each checks
	/// _isDisposed while holding it.
	/// </summary>
	private readonly AsyncReaderWriterLock _disposeLock = new();
	private readonly AsyncLock _holderLock = new();
	private readonly AsyncLock _regionLock = new();
	private bool _isDisposed;

	/// <summary>
	/// Builds the holder's bounding rect from chunkPoints and records the holder; the set is kept
	/// by reference, and no chunk is loaded here.
	/// </summary>
	public async Task<IChunkCacheHolder> HoldChunksAsync(HashSet<ChunkPoint> chunkPoints)
	{
		using (await _holderLock.LockAsync().ConfigureAwait(false))
		{
			var holder = new ChunkCacheHolder(this, chunkPoints);
			_holders.Add(holder);
			return holder;
		}
	}

	private async Task<IWorldChunk?> LoadChunkAsync(
		ChunkPoint chunkPoint,
		CancellationToken cancellationToken)
	{
		// Held until the method returns, covering the region fetch and resource preparation as
		// well as the disposed check.
		using var _ = await _disposeLock.ReaderLockAsync().ConfigureAwait(false);
		if (_isDisposed)
		{
			return null;
		}
		// The region handle is disposed when the method returns, after the chunk has been read
		// from it.
		using var region = await GetRegion(chunkPoint.ToRegionPoint(WorldMetrics.Minecraft), cancellationToken).ConfigureAwait(false);
		if (region is null)
		{
			return null;
		}
		var chunk = await region.Item.GetChunk(chunkPoint, cancellationToken).ConfigureAwait(false);
		if (chunk is null)
		{
			return null;
		}
		
		// Pooled buffers, released on exit: blockStates takes the chunk's distinct state indices,
		// biomes its distinct biome indices, and quadable the block index of each state.
		using var blockStates = new ArrayPoolBufferWriter<int>();
		using var biomes = new ArrayPoolBufferWriter<int>();
		using var quadable = new ArrayPoolBufferWriter<int>();
		chunk.GetDistinctBlockStates(blockStates);
		chunk.GetDistinctBiomes(biomes);
		// Water's block and state are added even when the chunk has none, so they are always part
		// of the preparation request; the loop also writes water's block index again for the
		// appended state.
		quadable.Write(_blockRegistry.Water.Block.Index);
		blockStates.Write(_blockRegistry.Water.Index);
		foreach (var blockStateIndex in blockStates.WrittenSpan)
		{
			quadable.Write(_blockRegistry.GetBlockState(blockStateIndex).Block.Index);
		}
		// Awaited before returning, so callers only receive a chunk after its blocks, states and
		// biomes have gone through preparation.
		await PrepareResourceDependencies(
			quadable.WrittenMemory,
			blockStates.WrittenMemory,
			biomes.WrittenMemory).ConfigureAwait(false);
		return chunk;
	}

	private partial class ChunkCacheHolder(
		ChunkCache chunkCache,
		HashSet<ChunkPoint> chunksToHold) : IChunkCacheHolder
	{
		/// <summary>
		/// One load task per position of ChunkRect, stored row by row along Z, then X; GetChunk
		/// treats a null slot as no chunk.
		/// </summary>
		public IMemoryOwner<Task<IWorldChunk?>>? ChunkTasks;
		private readonly ChunkCache _chunkCache = chunkCache;

		/// <summary>
		/// Bounding rect of the held set, so it can include positions that are not in ChunksToHold.
		/// </summary>
		public ChunkRect ChunkRect { get; } = ChunkRect.BoundsRectOf(chunksToHold);
		public HashSet<ChunkPoint> ChunksToHold { get; } = chunksToHold;

		public Task<IWorldChunk?>? GetTask(ChunkPoint chunkPoint)
		{
			if (ChunkTasks == null)
			{
				return null;
			}
			if (!ChunkRect.Contains(chunkPoint))
			{
				return null;
			}
			// Row-major offset: with Left 10, Top 4 and Width 3, chunk (12, 5) maps to (5 - 4) * 3
			// + (12 - 10) = 5.
			var localIndex = (chunkPoint.Z - ChunkRect.Top) * ChunkRect.Width + (chunkPoint.X - ChunkRect.Left);
			return ChunkTasks.Memory.Span[localIndex];
		}

		/// <summary>
		/// Unlike GetTask, this throws while ChunkTasks is unset and also when the slot's task has
		/// not completed, so callers must await preloading first; Result is then read without
		/// blocking.
		/// </summary>
		public IWorldChunk? GetChunk(ChunkPoint chunkPoint)
		{
			if (ChunkTasks == null)
			{
				throw new InvalidOperationException("Attempt to access a chunk before loading");
			}
			if (!ChunkRect.Contains(chunkPoint))
			{
				return null;
			}
			var localIndex = (chunkPoint.Z - ChunkRect.Top) * ChunkRect.Width + (chunkPoint.X - ChunkRect.Left);
			var task = ChunkTasks.Memory.Span[localIndex];
			if (task is null)
			{
				return null;
			}
			if (!task.IsCompleted)
			{
				throw new InvalidOperationException("Attempt to access a chunk before finished loading");
			}
			return task.Result;
		}

		public Task PreloadAsync(CancellationToken cancellationToken)
		{
			return _chunkCache.PreloadAsync(this, cancellationToken);
		}
	}

	/// <summary>
	/// True if any holder's chunk rect, converted to region coordinates, contains x.
	/// </summary>
	private bool QueryActiveHolders(RegionPoint x)
	{
		return _holders.Any(h => h.ChunkRect.ToRegionRect(_worldMetrics).Contains(x));
	}
}
