/*
 * Computes and caches block-state settings by matching each state's tag names against a fixed set
 * of kinds. The constructor resolves one registry tag name per kind and converts opacity
 * percentages to bytes. EnsureGenerated starts one generator per state index through the per-index
 * entries, and callers await it. Each generator runs GenerateBlockStateSettings on the thread
 * pool, stores its result and marks its entry finished. GetBlockStateSettings only reads the
 * cache, so a state must have been generated before it is looked up. When flowing water
 * replacement is on, flowing-water states borrow the tags of the water state and record it as
 * their replacement.
 */
using Serilog;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public record SliceGeneratorBlockStateSettingsProviderOptions
{
    public bool ReplaceFlowingWater { get; init; }

    public double ShadowWaterOpacity { get; init; }
    public double ShadowFoliageOpacity { get; init; }
}
public class SliceGeneratorBlockStateSettingsProvider : ISliceGeneratorBlockStateSettingsProvider, IGeneratorFactory
{
    private readonly Func<int, bool>? _filterFunc;

    private readonly IBlock? _flowingWaterBlock;
    private readonly IBlockState? _waterBlockState;
    private readonly IBlockRegistry _blockRegistry;
    private readonly byte _shadowWaterOpacity;
    private readonly byte _shadowFoliageOpacity;
    private readonly TagIndex _tagIndex = new();

    public SliceGeneratorBlockStateSettingsProviderOptions Options { get; }

    /// <summary>
    /// Both arrays are indexed by block-state index, and buckets are created on demand.
    /// </summary>
    private readonly BucketArray<SliceGeneratorBlockStateSettings> _blockStateSettings = new(256);
    private readonly BucketArray<GeneratorEntry> _generators = new(256);
    protected readonly Serilog.ILogger Logger;

    public SliceGeneratorBlockStateSettingsProvider(IBlockRegistry blockRegistry, ITagRegistry blockTagRegistry, BlockTagAssociations blockTagAssociations, BlockStateTagNameAssociations blockStateTagNameAssociations, SliceGeneratorBlockStateSettingsProviderOptions options, Serilog.ILogger logger, Func<int, bool>? filterFunc = null)
    {
        Options = options;
        Logger = logger.ForContext("SourceContext", nameof(SliceGeneratorBlockStateSettingsProvider));
        _blockRegistry = blockRegistry;
        ReplaceFlowingWater = Options.ReplaceFlowingWater;
        BlockTagRegistry = blockTagRegistry;
        BlockTagAssociations = blockTagAssociations;
        BlockStateTagNameAssociations = blockStateTagNameAssociations;
        // Percent to byte: 50 gives 50*255/100 = 127.5, truncated to 127; 150 gives 382, clamped
        // to 255; negative values clamp to 0.
        _shadowWaterOpacity = (byte)Math.Clamp((int)(Options.ShadowWaterOpacity * 0xff / 100), 0, 0xff);
        _shadowFoliageOpacity = (byte)Math.Clamp((int)(Options.ShadowFoliageOpacity * 0xff / 100), 0, 0xff);
        BlockRegistry = blockRegistry;
        _filterFunc = filterFunc;

        if (ReplaceFlowingWater)
        {
            // Looks the flowing-water block up by name, adding an empty state for it if it is
            // absent.
            _flowingWaterBlock = BlockRegistry.GetOrAddEmptyBlockState("minecraft:flowing_water").Block;
            _waterBlockState = BlockRegistry.Water;
        }
        foreach(var tagKind in Enum.GetValues<TagKind>())
        {
            // Each kind maps to a tag named "#" plus its lowercase name, for example Leaves to
            // "#leaves". The name is null when the registry does not know it.
            var tagName = blockTagRegistry.GetTagName($"#{Enum.GetName(tagKind)!.ToLowerInvariant()}");
            _tagIndex[tagKind] = new TagIndexEntry()
            {
                TagName = tagName,
                IsStateDependent = tagName != null && blockTagRegistry.GetTags(tagName).Any(t => t.IsStateDependent),
            };
        }
    }

    public ITagRegistry BlockTagRegistry { get; }

    public BlockStateTagNameAssociations BlockStateTagNameAssociations { get; }
    public BlockTagAssociations BlockTagAssociations { get; }


    public IBlockRegistry BlockRegistry { get; }

    public bool ReplaceFlowingWater { get; set; }

    private struct TagIndexEntry
    {
        public TagName? TagName { get; init; }
        public bool IsStateDependent { get; init; }
    }
    private enum TagKind
    {
        Air,
        Water,
        Glass,
        Barrier,
        Fluid,
        Nonblocking,
        Blocking,
        Waterlogged,
        Shadowless,
        Shadeless,
        Leaves,
        IsoShadowless,
    }
    private sealed class TagIndex
    {
        /// <summary>
        /// Returns a reference so the constructor can assign entries directly into the array.
        /// </summary>
        public ref TagIndexEntry this[TagKind tagKind] => ref _entries[(int)tagKind];
        /// <summary>
        /// Sized from the last enum value plus one; with IsoShadowless = 11 that is 12 entries, one
        /// per kind.
        /// </summary>
        private readonly TagIndexEntry[] _entries = new TagIndexEntry[Enum.GetValues<TagKind>().Cast<int>().Last() + 1];
    }

    /// <summary>
    /// When replacement is on, this prepares the tag associations for the water and flowing-water
    /// blocks, then the water state's tag names, then the water state's settings. Generating a
    /// flowing-water state queries the water state's tags, so they must exist first.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (ReplaceFlowingWater)
        {
            await BlockTagAssociations.EnsureGenerated(new int[] { _waterBlockState!.Block.Index, _flowingWaterBlock!.Index }).ConfigureAwait(false);
            await BlockStateTagNameAssociations.EnsureGenerated(new int[] { _waterBlockState.Index }).ConfigureAwait(false);
            await EnsureGenerated(new int[] { _waterBlockState.Index }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Factory hook the generator entries use to start work for one state on the thread pool.
    /// </summary>
    public Task CreateGeneratorTask(int blockState)
        => Task.Run(() =>
            GenerateBlockStateSettings(blockState)
        );

    /// <summary>
    /// Synchronous fast path. It returns a completed task when every state is already generated. At
    /// the first pending state it returns that task directly if it is the last one; otherwise it
    /// hands the rest to the async fallback. For [5, 9, 12] with 9 pending, the fallback awaits 9
    /// and then ensures 12.
    /// </summary>
    public Task EnsureGenerated(ReadOnlyMemory<int> blockStates)
    {
        var span = blockStates.Span;
        for (int i = 0; i < span.Length; i++)
        {
            var blockState = span[i];
            // The bucket must exist before the entry can be indexed.
            _generators.EnsureBucketCreatedForIndex(blockState);
            var task = _generators[blockState].EnsureStarted(this, blockState);
            if (!task.IsCompletedSuccessfully)
            {
                return i == span.Length - 1 ? task : EnsureGeneratedAsyncFallback(task, blockStates[(i + 1)..]);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the cached settings; the slot only holds a result after generation for that state has
    /// run.
    /// </summary>
    public SliceGeneratorBlockStateSettings GetBlockStateSettings(int blockState) => _blockStateSettings[blockState];

    /// <summary>
    /// Awaits the pending task, then ensures the remaining states one at a time in order.
    /// </summary>
    private async Task EnsureGeneratedAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> blockStates)
    {
        await uncompletedTask.ConfigureAwait(false);
        for (int i = 0; i < blockStates.Length; i++)
        {
            var blockState = blockStates.Span[i];
            _generators.EnsureBucketCreatedForIndex(blockState);
            await _generators[blockState].EnsureStarted(this, blockState).ConfigureAwait(false);
        }
    }

    private void GenerateBlockStateSettings(int blockState)
    {
        // Filtering is decided on the requested state, not on any replacement.
        var result = new SliceGeneratorBlockStateSettings
        {
            BlockType = BlockType.Unknown,
            IsFiltered = _filterFunc?.Invoke(blockState) ?? false
        };
        var blockStateToQuery = blockState;
        // A flowing-water state is classified by the water state's tags, but its result is still
        // stored under its own index.
        if (ReplaceFlowingWater && _blockRegistry.GetBlockIndexFromState(blockState) == _flowingWaterBlock!.Index)
        {
            blockStateToQuery = _waterBlockState!.Index;
            result.Replacement = _waterBlockState;
        }
        var tagNames = BlockStateTagNameAssociations.GetTagNamesForBlockState(blockStateToQuery);
        // Tags are applied in list order, so a later tag overrides BlockType or ShadowOpacity set
        // by an earlier one. Water then Leaves leaves foliage opacity in place. Each tag name
        // matches only the first kind in this chain.
        for (int i = 0; i < tagNames.Count; i++)
        {
            var tagName = tagNames[i];
            if (tagName == _tagIndex[TagKind.Air].TagName)
            {
                result.BlockType = BlockType.Air;
            }
            else if (tagName == _tagIndex[TagKind.Water].TagName)
            {
                result.BlockType = BlockType.Fluid;
                result.ShadowOpacity = _shadowWaterOpacity;
                result.IsWater = true;
            }
            else if (tagName == _tagIndex[TagKind.Glass].TagName)
            {
                result.IsGlass = true;
            }
            else if (tagName == _tagIndex[TagKind.Barrier].TagName)
            {
                result.IsBarrier = true;
            }
            else if (tagName == _tagIndex[TagKind.Fluid].TagName)
            {
                result.BlockType = BlockType.Fluid;
            }
            else if (tagName == _tagIndex[TagKind.Nonblocking].TagName)
            {
                result.BlockType = BlockType.NonBlocking;
            }
            else if (tagName == _tagIndex[TagKind.Blocking].TagName)
            {
                result.BlockType = BlockType.Solid;
            }
            else if (tagName == _tagIndex[TagKind.Waterlogged].TagName)
            {
                result.IsWaterlogged = true;
            }
            else if (tagName == _tagIndex[TagKind.Shadowless].TagName)
            {
                result.IsShadowless = true;
            }
            else if (tagName == _tagIndex[TagKind.IsoShadowless].TagName)
            {
                result.IsIsoShadowless = true;
            }
            else if (tagName == _tagIndex[TagKind.Shadeless].TagName)
            {
                result.IsShadeless = true;
            }
            else if (tagName == _tagIndex[TagKind.Leaves].TagName)
            {
                result.ShadowOpacity = _shadowFoliageOpacity;
            }
        }
        _blockStateSettings.EnsureBucketCreatedForIndex(blockState);
        // The volatile write publishes the finished settings before the entry is marked finished,
        // so a caller that awaited generation sees the full object.
        Volatile.Write(ref _blockStateSettings[blockState], result);
        _generators[blockState].Finished();
    }
}
