/*
 * Builds one shadow map for a rectangle of chunks. Prepare allocates a ref-counted map whose kind
 * follows the shadow mode. PreprocessChunkAsync makes sure the tag, slice-setting and block shadow
 * map lookups cover a chunk's blocks and block states. ProcessChunk then feeds each block column
 * of a chunk through pooled converters into the map's generator, and it throws if Prepare has not
 * run. Callers take the result through CloneShadowMap and await FinishedTask, which DoneAsync
 * completes; consumers are counted, and the request's token is cancelled when the count returns to
 * zero.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Common;
using Peltafen.Core.BlockModelRender;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tags;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;
using Peltafen.Level.DataSources.Java.Flattened;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Processing;

public class ShadowmapChunkProcessorRequest : IChunkProcessorRequest, IDisposable, IHaveConsumers
{
    /// <summary>
    /// Counts live instances: incremented atomically in the constructor and decremented atomically
    /// in Dispose.
    /// </summary>
    public static int InstanceCount;
    private readonly BlockStateTagNameAssociations _blockStateTagNameAssociations;
    private readonly IBlockModelShadowMapSource? _blockShadowmapSource;
    private readonly BlockTagAssociations _blockTagAssociations;
    private IChunkOptimizedShadowMapGenerator? _chunkOptimizedShadowMapGenerator;
    /// <summary>
    /// Number of consumers registered through AddConsumer; RemoveConsumer cancels the request when
    /// it drops to zero.
    /// </summary>
    private int _consumerCount;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private IShadowMapGenerator? _shadowMapGenerator;
    private IRef<IShadowMap>? _shadowMapRef;
    private readonly ShadowMode _shadowMode;

    public TaskCompletionSource FinishedTask { get; } = new();
    private IShadowMap? _shadowMap;

    public ShadowmapChunkProcessorRequest(ChunkRect chunkRect,
        IBlockRegistry blockRegistry,
        SliceGeneratorOptions  sliceGeneratorOptions,
        ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
        CancellationToken ctsToken,
        BlockTagAssociations blockTagAssociations,
        BlockStateTagNameAssociations blockStateTagNameAssociations,
        ShadowMode shadowMode,
        WorldMetrics worldMetrics,
        WorldType worldType,
        IBlockModelShadowMapSource? blockShadowmapSource,
        int groupId = 0)
    {
        // The linked source cancels when either the caller's token is cancelled or the last
        // consumer leaves, and CtsToken exposes this linked token rather than the one passed in.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ctsToken);
        CtsToken = _cancellationTokenSource.Token;
        _shadowMode = shadowMode;
        _blockTagAssociations = blockTagAssociations;
        ChunkRect = chunkRect;
        _blockStateTagNameAssociations = blockStateTagNameAssociations;
        BlockRegistry = blockRegistry;
        SliceGeneratorOptions = sliceGeneratorOptions;
        SliceGeneratorBlockStateSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        GroupId = groupId;
        WorldMetrics = worldMetrics;
        WorldType = worldType;
        _blockShadowmapSource = blockShadowmapSource;

        Interlocked.Increment(ref InstanceCount);
    }

    // the isometric renderer's form: its block states' shadow maps come from the isometric context
    public ShadowmapChunkProcessorRequest(ChunkRect chunkRect, IBlockRegistry blockRegistry, SliceGeneratorOptions sliceGeneratorOptions,
        ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider, CancellationToken ctsToken,
        BlockTagAssociations blockTagAssociations, BlockStateTagNameAssociations blockStateTagNameAssociations, ShadowMode shadowMode,
        WorldMetrics worldMetrics, WorldType worldType, Peltafen.Core.Isometric.IBlockStateShadowMapProvider? blockStateShadowMapProvider, int groupId = 0)
        : this(chunkRect, blockRegistry, sliceGeneratorOptions, sliceGeneratorBlockStateSettingsProvider, ctsToken, blockTagAssociations,
            blockStateTagNameAssociations, shadowMode, worldMetrics, worldType, (IBlockModelShadowMapSource?)null, groupId)
    {
        // Set after the chained constructor has run with a null IBlockModelShadowMapSource, so
        // this form preprocesses only through the isometric provider.
        _blockStateShadowMapProvider = blockStateShadowMapProvider;
    }

    private readonly Peltafen.Core.Isometric.IBlockStateShadowMapProvider? _blockStateShadowMapProvider;
    
    public ISliceGeneratorBlockStateSettingsProvider SliceGeneratorBlockStateSettingsProvider { get; }
    public SliceGeneratorOptions SliceGeneratorOptions { get; }
    public IBlockRegistry BlockRegistry { get; }
    public CancellationToken CtsToken { get;  }
    public ChunkRect ChunkRect { get; }

    public int GroupId { get; }

    public IRef<IShadowMap>? CloneShadowMap()
    {
        // Returns null before Prepare and after Dispose, because _shadowMapRef is null then;
        // otherwise it returns whatever Clone yields for the held reference.
        return _shadowMapRef?.Clone();
    }

    public void ChunkLoadError(ChunkPoint chunkPoint)
    {
    }

    public async Task DoneAsync()
    {
        // SetResult throws if the task is already completed, so DoneAsync may run at most once per
        // request.
        FinishedTask.SetResult();
    }

    public void Prepare()
    {
        // The three block-state-aware modes share ShadowMapWithBlockState, which also takes the
        // water and lava block indices, with -1 passed when the registry has no topmost variant;
        // any other mode throws.
        _shadowMapRef = _shadowMode switch
        {
            ShadowMode.Heightmap => RefCountable.Create<IShadowMap>(new Heightmap(ConversionExtensions.ToBlockRect(ChunkRect, WorldMetrics), WorldMetrics)),
            ShadowMode.Blockmap => RefCountable.Create<IShadowMap>(new ShadowMap(ConversionExtensions.ToBlockRect(ChunkRect, WorldMetrics), WorldMetrics)),
            ShadowMode.BlockmapWithOpacity => RefCountable.Create<IShadowMap>(new ShadowMapWithOpacity(ConversionExtensions.ToBlockRect(ChunkRect, WorldMetrics), WorldMetrics)),
            ShadowMode.BlockmapWithBlockstate or ShadowMode.PowerMapBased or ShadowMode.Global => RefCountable.Create<IShadowMap>(new ShadowMapWithBlockState(ConversionExtensions.ToBlockRect(ChunkRect, WorldMetrics), WorldMetrics, BlockRegistry.Water.Index, BlockRegistry.WaterTopmost?.Index ?? -1, BlockRegistry.Lava.Index, BlockRegistry.LavaTopmost?.Index ?? -1)),
            _ => throw new ArgumentOutOfRangeException()
        };
        _shadowMap = _shadowMapRef.Value.Item;
        // A map may implement either generator interface or neither. Both casts are kept so
        // ProcessChunk can prefer the chunk-optimized path and fall back to the plain one; with
        // neither, nothing is written.
        _shadowMapGenerator = _shadowMap as IShadowMapGenerator;
        _chunkOptimizedShadowMapGenerator = _shadowMap as IChunkOptimizedShadowMapGenerator;
    }

    public async Task PreprocessChunkAsync(IWorldChunk chunk, ChunkPreprocessState state)
    {
        // Each association table and the slice settings provider are made to cover this chunk's
        // blocks and block states, awaited one after another.
        await _blockTagAssociations.EnsureGenerated(state.Blocks).ConfigureAwait(false);
        await _blockStateTagNameAssociations.EnsureGenerated(state.BlockStates).ConfigureAwait(false);
        await SliceGeneratorBlockStateSettingsProvider.EnsureGenerated(state.BlockStates).ConfigureAwait(false);

        // At most one of these two sources is non-null, depending on which constructor built the
        // request.
        if (_blockShadowmapSource != null)
            await _blockShadowmapSource.EnsureGenerated(state.BlockStates).ConfigureAwait(false);
        if (_blockStateShadowMapProvider != null)
            await _blockStateShadowMapProvider.EnsureGeneratedAsync(state.BlockStates).ConfigureAwait(false);
    }

    public void ChunkLoaderInit(ChunkLoaderOptions chunkLoaderOptions)
    {
    }

    public WorldMetrics WorldMetrics { get; }
    public WorldType WorldType { get; }

    public void ProcessChunk(ChunkPoint chunkPoint, IWorldChunk chunk, CancellationToken ctsToken)
    {
        // Guards against ProcessChunk running before Prepare or after Dispose.
        if (_shadowMap == null)
            throw new InvalidOperationException("Shadow map was not prepared");
		
        // The context is null when the map lacks the chunk-optimized interface. It is disposed
        // only at the end of the method, after the outer finally has called FinishChunk with it.
        using var context = _chunkOptimizedShadowMapGenerator?.BeginChunk(chunkPoint);
        // Both converters are rented from shared pools and each is returned in its own finally, so
        // an exception in the loop still gives them back.
        var blocksToTerrainDbConverter = ConverterPools.BlocksToTerrainDbConverterPool.Get();
        try
        {
            var terrainDbBlocksToSliceBlocksConverter = ConverterPools.TerrainDbBlocksToSliceBlocksConverterPool.Get();
            try
            {
                // The converter is bound to the whole chunk once, then moved to each block column
                // inside the loop.
                blocksToTerrainDbConverter.ResetToChunk(chunk, WorldMetrics, WorldType, BlockRegistry.Air, false, false);
                var blockRect = chunkPoint.ToBlockRect(WorldMetrics);
                // Walks every block column of the chunk row by row, with Bottom and Right
                // exclusive; for example, with Left 32 and Right 48, x runs from 32 to 47.
                for (var y = blockRect.Top; y < blockRect.Bottom; y++)
                for (var x = blockRect.Left; x < blockRect.Right; x++)
                {
                    var blockPoint = new BlockPoint(x, y);
                    blocksToTerrainDbConverter.ResetToBlockPoint(blockPoint, WorldMetrics, WorldType);
                    terrainDbBlocksToSliceBlocksConverter.Reset(SliceGeneratorBlockStateSettingsProvider, SliceGeneratorOptions, BlockRegistry, blocksToTerrainDbConverter, chunk.MaxY, false, false);
                    // A column for which the slice converter yields nothing is skipped, leaving
                    // the map unchanged at that point.
                    if (!terrainDbBlocksToSliceBlocksConverter.MoveNext())
                        continue;

                    // The chunk-optimized generator is preferred and receives the per-chunk
                    // context; otherwise the plain generator is used, if there is one.
                    if (_chunkOptimizedShadowMapGenerator != null)
                        _chunkOptimizedShadowMapGenerator.Generate(context, blockPoint, terrainDbBlocksToSliceBlocksConverter);
                    else
                        _shadowMapGenerator?.Generate(blockPoint, terrainDbBlocksToSliceBlocksConverter);
                }
            }
            finally
            {
                ConverterPools.TerrainDbBlocksToSliceBlocksConverterPool.Return(terrainDbBlocksToSliceBlocksConverter);
            }
        }
        finally
        {
            ConverterPools.BlocksToTerrainDbConverterPool.Return(blocksToTerrainDbConverter);
            // Runs even when the loop throws, after both converters are already back in their
            // pools.
            _chunkOptimizedShadowMapGenerator?.FinishChunk(chunkPoint, context);
        }
    }

    public void Dispose()
    {
        // Releases this request's reference to the map. Nulling the fields makes a later
        // ProcessChunk throw and CloneShadowMap return null.
        _shadowMapRef?.Dispose();
        _shadowMapRef = null;
        _shadowMap = null;
        Interlocked.Decrement(ref InstanceCount);

    }

    public void AddConsumer()
    {
        Interlocked.Increment(ref _consumerCount);
    }

    public void RemoveConsumer()
    {
        // Only the decrement that lands exactly on zero cancels, so cancellation happens once all
        // added consumers have been removed.
        if (Interlocked.Decrement(ref _consumerCount) == 0)
            _cancellationTokenSource.Cancel();
    }

    
}
