/*
 * Derives slice settings for each block from its tags and caches them in 1024-entry buckets
 * indexed by block index. It can optionally mark blocks as filtered and replace flowing water with
 * the water state. Flush clears the cached settings so they are rebuilt with the new replacement
 * flag.
 */
using System.Linq;
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.BlockTagRegistry;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public class SliceGeneratorBlockSettingsProvider : ISliceGeneratorBlockSettingsProvider
{
	private const int MaxBucketCount = 256;
	private int _blockBucketCount;
	private readonly Func<IBlock, bool>? _filterFunc;
	private readonly IBlock _flowingWaterBlock;
	private readonly IBlockState _waterBlockState;
	/// <summary>
	/// Holds up to 256 buckets, where a null bucket or a null entry means the settings have not
	/// been generated yet.
	/// </summary>
	private readonly SliceGeneratorBlockSettings?[][] _blockSettings = new SliceGeneratorBlockSettings?[256][];
	private readonly object _blockBucketLock = new();

	public SliceGeneratorBlockSettingsProvider(
		ITagAssociations<IBlock> blockTagAssociations,
		IBlockRegistry blockRegistry,
		bool replaceFlowingWater,
		Func<IBlock, bool>? filterFunc = null)
	{
		ReplaceFlowingWater = replaceFlowingWater;
		BlockTagAssociations = blockTagAssociations;
		BlockRegistry = blockRegistry;
		_filterFunc = filterFunc;
		_flowingWaterBlock = BlockRegistry.GetOrAddEmptyBlockState("minecraft:flowing_water").Block;
		_waterBlockState = BlockRegistry.Water;
	}

	private void EnsureBlockBucketsCreated(int blockIndex)
	{
		if (blockIndex >= (_blockBucketCount << 10))
		{
			lock (_blockBucketLock)
			{
				while (blockIndex >= (_blockBucketCount << 10))
				{
					_blockSettings[_blockBucketCount] = new SliceGeneratorBlockSettings?[1024];
					_blockBucketCount++;
				}
			}
		}
	}

	public async Task InitializeAsync()
	{
		// Prepares tag associations for the two water blocks that GenerateBlockSettings may
		// compare against and look up.
		await BlockTagAssociations
			.EnsureGenerated(new[] { _waterBlockState.Block, _flowingWaterBlock })
			.ConfigureAwait(false);
	}

	public void Flush(bool replaceFlowingWater)
	{
		foreach (var bucket in _blockSettings.Where(b => b is not null))
		{
			// Buckets are kept but their entries are emptied, so GetBlockSettings regenerates them
			// on the next request.
			bucket!.AsSpan().Fill(default);
		}

		ReplaceFlowingWater = replaceFlowingWater;
	}

	public ITagAssociations<IBlock> BlockTagAssociations { get; }

	public SliceGeneratorBlockSettings? GetBlockSettings(IBlock block)
	{
		// A missing bucket gives null through the null-conditional access and leads to generation.
		var ret = _blockSettings[block.Index >> 10]?[block.Index & 0b11_1111_1111];

		if (ret is not null)
		{
			return ret;
		}

		ret = GenerateBlockSettings(block);
		// The bucket must exist before the store below, which uses a null-forgiving index.
		EnsureBlockBucketsCreated(block.Index);
		_blockSettings[block.Index >> 10]![block.Index & 0b11_1111_1111] = ret;
		return ret;
	}
	
	public IBlockRegistry BlockRegistry { get; }

	private SliceGeneratorBlockSettings GenerateBlockSettings(IBlock block)
	{
		var settings = new SliceGeneratorBlockSettings
		{
			BlockType = BlockType.Unknown,
			IsFiltered = _filterFunc?.Invoke(block) ?? false
		};

		// With replacement enabled, tags are read from the water block and the settings carry the
		// water state.
		if (ReplaceFlowingWater && block == _flowingWaterBlock)
		{
			block = _waterBlockState.Block;
			settings.Replacement = _waterBlockState;
		}
		
		// Tags are applied in order, so a later basic-type tag overrides an earlier one; for
		// example, "#blocking" followed by "#air" ends as Air. Tags not listed leave the settings
		// unchanged.
		foreach (var tagName in BlockTagAssociations.GetTags(block).Select(t => t.Name))
		{
			switch (tagName)
			{
				// Basic block type
				case "#air":
					settings.BlockType = BlockType.Air;
					break;
				case "#water":
					settings.BlockType = BlockType.Fluid;
					settings.IsWater = true;
					break;
				case "#glass":
					settings.IsGlass = true;
					break;
				case "#fluid":
					settings.BlockType = BlockType.Fluid;
					break;
				case "#nonblocking":
					settings.BlockType = BlockType.NonBlocking;
					break;
				case "#blocking":
					settings.BlockType = BlockType.Solid;
					break;

				case "#waterlogged":
					settings.IsWaterlogged = true;
					break;

				case "#flat":
					settings.IsFlat = true;
					break;
				case "#flatunderwater":
					settings.IsFlatUnderwater = true;
					break;
			}
		}

		return settings;
	}

	public bool ReplaceFlowingWater { get; set; }
}
