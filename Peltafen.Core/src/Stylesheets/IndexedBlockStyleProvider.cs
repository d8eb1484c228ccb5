/*
 * Builds terrain block styles in the background and caches them by index, keeping separate
 * overground and underground caches that share one generator. The EnsureGenerated calls create
 * storage buckets and start Task.Run work for blocks, block states and biome-specific variants,
 * then await it. GetStyle only reads the cache, so it relies on EnsureGenerated having created the
 * buckets for the indexes it is given. An index is split into a bucket (index >> 10) and a slot
 * (index & 0x3FF); for example, index 2050 maps to bucket 2, slot 2.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Allocation;
using Peltafen.Core.Render.Terrain;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Stylesheets;

public class IndexedBlockStyleProvider : ITerrainRendererBlockStyleProvider
{
	private readonly Provider _overground;
	private readonly Provider _underground;

	public IndexedBlockStyleProvider(TerrainRendererBlockStylesGenerator generator)
	{
		_overground = new Provider(generator, false);
		_underground = new Provider(generator, true);
	}

	public async Task EnsureGenerated(ReadOnlyMemory<IBlockState> blockStates,
		ReadOnlyMemory<IBiome>? biomes)
	{
		// The overground styles are fully awaited before underground generation starts.
		await _overground.EnsureGenerated(blockStates, biomes).ConfigureAwait(false);
		await _underground.EnsureGenerated(blockStates, biomes).ConfigureAwait(false);
	}

	public async Task EnsureGenerated(ReadOnlyMemory<IBlock> blocks)
	{
		await _overground.EnsureGenerated(blocks).ConfigureAwait(false);
		await _underground.EnsureGenerated(blocks).ConfigureAwait(false);
	}

	public TerrainRendererBlockStyle? GetOvergroundStyle(IBlockState blockState,
		IBiome? biome)
	{
		return _overground.GetStyle(blockState, biome);
	}

	public TerrainRendererBlockStyle? GetUndergroundStyle(IBlockState blockState,
		IBiome? biome)
	{
		return _underground.GetStyle(blockState, biome);
	}

	public class Provider
	{
		private const int MaxBucketCount = 256;
		private int _blockBucketCount;
		private int _stateBucketCount;
		/// <summary>
		/// Entries are structs, so the code updates them through the array element expression
		/// rather than through a local copy.
		/// </summary>
		private readonly BlockStyle[][] _blockStyles = new BlockStyle[256][];
		private readonly BlockStyle[][] _stateStyles = new BlockStyle[256][];
		private readonly object _stateBucketLock = new();
		private readonly object _blockBucketLock = new();

		public Provider(
			TerrainRendererBlockStylesGenerator generator,
			bool isUnderground)
		{
			Generator = generator;
			IsUnderground = isUnderground;
		}

		public TerrainRendererBlockStylesGenerator Generator { get; }
		public bool IsUnderground { get; }

		public async Task EnsureGenerated(ReadOnlyMemory<IBlock> blocks)
		{
			for (var i = 0; i < blocks.Length; i++)
			{
				var block = blocks.Span[i];
				EnsureBlockBucketsCreated(block.Index);
				var blockTask = EnsureGenerated(block);

				if (blockTask is not null)
				{
					await blockTask.ConfigureAwait(false);
				}
			}
		}

		public async Task EnsureGenerated(ReadOnlyMemory<IBlockState> blockStates, ReadOnlyMemory<IBiome>? biomes)
		{
			// When biomes is null the nullable arithmetic gives null and the size falls back to 1.
			// With three biomes it is 2 + 6 = 8 slots per state, which covers one task per biome
			// for the block and one for the state.
			var taskBufferSize = (2 + (2 * biomes?.Length)) ?? 1;
			var tasksToAwait = blockStates.Length * taskBufferSize;

			var tasks = Allocator<Task>.Shared.Rent(tasksToAwait);

			try
			{
				var taskCount = 0;

				for (var i = 0; i < blockStates.Length; i++)
				{
					var state = blockStates.Span[i];
					var block = state.Block;

					EnsureBlockBucketsCreated(block.Index);
					EnsureStateBucketsCreated(state.Index);

					var blockTask = EnsureGenerated(block);

					if (blockTask is not null)
					{
						// The block task is awaited before reading HasStateStyles and BiomeStyles,
						// because GenerateBlock sets both of them.
						await blockTask.ConfigureAwait(false);
					}

					var hasStates = _blockStyles[block.Index >> 10][block.Index & 0b11_1111_1111].HasStateStyles;

					if (hasStates)
					{
						var stateTask = EnsureGenerated(state);

						if (stateTask is not null)
						{
							await stateTask.ConfigureAwait(false);
						}
					}

					if (biomes is not null)
					{
						if (biomes.Value.Length > 0)
						{
							// BiomeStyles exists only when generation reported transparency, so
							// only those blocks get per-biome variants.
							if (_blockStyles[block.Index >> 10][block.Index & 0b11_1111_1111].BiomeStyles is not null)
							{
								for (var j = 0; j < biomes.Value.Length; j++)
								{
									var task = EnsureGenerated(block, biomes.Value.Span[j]);
									if (task is not null)
									{
										tasks[taskCount++] = task;
									}
								}
							}

							if (hasStates && _stateStyles[state.Index >> 10][state.Index & 0b11_1111_1111].BiomeStyles is not null)
							{
								for (var j = 0; j < biomes.Value.Length; j++)
								{
									var task = EnsureGenerated(state, biomes.Value.Span[j]);
									if (task is not null)
									{
										tasks[taskCount++] = task;
									}
								}
							}
						}
					}
				}

				// Biome tasks are started for every state before any is awaited, so they run
				// concurrently.
				for (var i = 0; i < taskCount; i++)
				{
					await tasks[i].ConfigureAwait(false);
				}
			}
			finally
			{
				// The rented buffer is returned even when an awaited task throws.
				Allocator<Task>.Shared.Return(tasks);
			}
		}

		public TerrainRendererBlockStyle? GetStyle(IBlockState blockState, IBiome? biome)
		{
			// The lookup order is the state's biome style, then the state's default, then the
			// block's biome style, and finally the block's default. A state whose block has no
			// state styles keeps a null Default and falls through to the block.
			var blockStateStyles = _stateStyles[blockState.Index >> 10][blockState.Index & 0b11_1111_1111];

			if (biome is not null)
			{
				if (blockStateStyles.BiomeStyles is not null)
				{
					if (blockStateStyles.BiomeStyles[biome.Index].Style is not null)
					{
						return blockStateStyles.BiomeStyles[biome.Index].Style;
					}
				}
			}

			if (blockStateStyles.Default is not null)
			{
				return blockStateStyles.Default;
			}

			var blockStyles = _blockStyles[blockState.Block.Index >> 10][blockState.Block.Index & 0b11_1111_1111];

			if (biome is not null)
			{
				if (blockStyles.BiomeStyles is not null)
				{
					if (blockStyles.BiomeStyles[biome.Index].Style is not null)
					{
						return blockStyles.BiomeStyles[biome.Index].Style;
					}
				}
			}

			return blockStyles.Default;
		}

		private void EnsureBlockBucketsCreated(int blockIndex)
		{
			if (blockIndex >= (_blockBucketCount << 10))
			{
				lock (_blockBucketLock)
				{
					// The count is rechecked under the lock, and buckets are added until the index
					// is covered. For example, index 1500 with a count of 1 (covering up to 1023)
					// adds bucket 1, and the count becomes 2.
					while (blockIndex >= (_blockBucketCount << 10))
					{
						_blockStyles[_blockBucketCount] = new BlockStyle[1024];
						_blockBucketCount++;
					}
				}
			}
		}
		
		private Task? EnsureGenerated(IBlock block)
		{
			var blockIndex = block.Index;
			var task = _blockStyles[blockIndex >> 10][blockIndex & 0b11_1111_1111].Generator;

			if (task is not null)
			{
				// A completed task becomes null so callers skip the await. A pending or faulted
				// task is returned so the caller's await observes it.
				return task.IsCompletedSuccessfully ? null : task;
			}

			// Starts generation and stores the task in the slot, so later calls find it and do not
			// generate again.
			task = GenerateBlock(block);
			_blockStyles[blockIndex >> 10][blockIndex & 0b11_1111_1111].Generator = task;
			task = _blockStyles[blockIndex >> 10][blockIndex & 0b11_1111_1111].Generator;
			return task.IsCompletedSuccessfully ? null : task;
		}

		private Task? EnsureGenerated(IBlock block, IBiome biome)
		{
			var blockIndex = block.Index;
			// Requires BiomeStyles to exist; callers check this before calling.
			var task = _blockStyles[blockIndex >> 10][blockIndex & 0b11_1111_1111].BiomeStyles![biome.Index].Generator;

			if (task is not null)
			{
				return task.IsCompletedSuccessfully ? null : task;
			}

			task = GenerateBlockBiome(block, biome);
			_blockStyles[blockIndex >> 10][blockIndex & 0b11_1111_1111].BiomeStyles![biome.Index].Generator = task;
			task = _blockStyles[blockIndex >> 10][blockIndex & 0b11_1111_1111].BiomeStyles![biome.Index].Generator;
			return task.IsCompletedSuccessfully ? null : task;
		}

		private Task? EnsureGenerated(IBlockState state, IBiome biome)
		{
			var stateIndex = state.Index;
			var task = _stateStyles[stateIndex >> 10][stateIndex & 0b11_1111_1111].BiomeStyles![biome.Index]
				.Generator;

			if (task is not null)
			{
				return task.IsCompletedSuccessfully ? null : task;
			}

			task = GenerateBlockStateBiome(state, biome);
			_stateStyles[stateIndex >> 10][stateIndex & 0b11_1111_1111].BiomeStyles![biome.Index]
				.Generator = task;
			task = _stateStyles[stateIndex >> 10][stateIndex & 0b11_1111_1111].BiomeStyles![biome.Index]
				.Generator;
			return task.IsCompletedSuccessfully ? null : task;
		}

		private Task? EnsureGenerated(IBlockState state)
		{
			var stateIndex = state.Index;
			var task = _stateStyles[stateIndex >> 10][stateIndex & 0b11_1111_1111].Generator;

			if (task is not null)
			{
				return task.IsCompletedSuccessfully ? null : task;
			}

			task = GenerateBlockState(state);
			_stateStyles[stateIndex >> 10][stateIndex & 0b11_1111_1111].Generator = task;
			return task.IsCompletedSuccessfully ? null : task;
		}

		private void EnsureStateBucketsCreated(int stateIndex)
		{
			if (stateIndex >= (_stateBucketCount << 10))
			{
				lock (_stateBucketLock)
				{
					while (stateIndex >= (_stateBucketCount << 10))
					{
						_stateStyles[_stateBucketCount] = new BlockStyle[1024];
						_stateBucketCount++;
					}
				}
			}
		}

		private Task GenerateBlock(IBlock block)
		{
			var inx = block.Index;
			
			return Task.Run(() =>
			{
				_blockStyles[inx >> 10][inx & 0b11_1111_1111].Default =
					Generator.Generate(block, null, null, IsUnderground, out var transparent, out var hasStates);

				if (transparent)
				{
					// CompareExchange installs the 1024-entry biome array only if none exists yet,
					// so a concurrent install does not replace an existing array.
					Interlocked.CompareExchange(
						ref _blockStyles[inx >> 10][inx & 0b11_1111_1111].BiomeStyles,
						new BiomeStyle[1024], null);
				}

				if (hasStates)
				{
					// This flag is only ever set to true here and never cleared.
					_blockStyles[inx >> 10][inx & 0b11_1111_1111].HasStateStyles = true;
				}
			});
		}

		private Task GenerateBlockBiome(IBlock block, IBiome biome)
		{
			var inx = block.Index;
			
			return Task.Run(() =>
			{
				// The result is written into the per-biome slot, which is indexed by biome index.
				_blockStyles[inx >> 10][inx & 0b11_1111_1111].BiomeStyles![biome.Index].Style =
					Generator.Generate(
						block,
						null,
						biome,
						IsUnderground,
						out _,
						out _);
			});
		}

		private Task GenerateBlockState(IBlockState state)
		{
			var inx = state.Index;
			return Task.Run(() =>
			{
				// The block's generated style is passed together with the state, and the
				// transparency output decides whether this state gets its own biome array.
				_stateStyles[inx >> 10][inx & 0b11_1111_1111].Default =
					Generator.Generate(
						state.Block,
						state,
						null,
						IsUnderground,
						out var transparent,
						out _);

				if (transparent)
				{
					Interlocked.CompareExchange(
						ref _stateStyles[inx >> 10][inx & 0b11_1111_1111].BiomeStyles,
						new BiomeStyle[1024], null);
				}
			});
		}

		private Task GenerateBlockStateBiome(IBlockState state, IBiome biome)
		{
			var inx = state.Index;
			return Task.Run(() =>
			{
				_stateStyles[inx >> 10][inx & 0b11_1111_1111].BiomeStyles![biome.Index].Style =
					Generator.Generate(state.Block, state, biome, IsUnderground, out _, out _);
			});
		}

		/// <summary>
		/// Pairs a cached style with the task that produces it.
		/// </summary>
		public struct BiomeStyle
		{
			public TerrainRendererBlockStyle? Style;
			public Task? Generator;
		}

		/// <summary>
		/// Default is the style with no biome, Generator is the task producing Default, and
		/// BiomeStyles, when present, holds per-biome entries.
		/// </summary>
		public struct BlockStyle
		{
			public TerrainRendererBlockStyle? Default;
			public Task? Generator;
			public BiomeStyle[]? BiomeStyles;
			public bool HasStateStyles;
		}
	}
}
