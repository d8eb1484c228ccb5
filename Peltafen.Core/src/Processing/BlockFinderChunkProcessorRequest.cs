/*
 * Scans loaded world chunks for blocks whose state matches a parsed expression and reports each
 * match through a callback. The chunk processor calls ProcessChunk for each chunk. It resolves
 * palette entries and block indices through the block registry, tests each resolved state with the
 * evaluator, and passes the world coordinates of every match to the hit callback. DoneAsync hands
 * the request to the completion callback. A static counter tracks instances that have been
 * constructed but not yet disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Expressions;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.DataSources.Java.Flattened;

namespace Peltafen.Core.Processing;

public class BlockFinderChunkProcessorRequest : IChunkProcessorRequest, IDisposable
{
    /// <summary>
    /// Raised in the constructor and lowered in Dispose with Interlocked, so the count stays
    /// consistent when requests are created and disposed on different threads.
    /// </summary>
    public static int InstanceCount;
    /// <summary>
    /// Called once per matching block with the request, the matched state, and the world X, Z and
    /// Y, in that argument order.
    /// </summary>
    private readonly Action<BlockFinderChunkProcessorRequest, IBlockState, int, int, int> _onHit;
    private readonly Func<BlockFinderChunkProcessorRequest, Task> _onDone;
    private int _disposed;

    public BlockFinderChunkProcessorRequest(
        BlockRect blockRect,
        IBlockRegistry blockRegistry,
        IBlockStateExpressionEvaluator evaluator,
        ParsedExpression expression,
        WorldMetrics worldMetrics,
        Action<BlockFinderChunkProcessorRequest, IBlockState, int, int, int> onHit,
        Func<BlockFinderChunkProcessorRequest, Task> onDone,
        CancellationToken ctsToken)
    {
        BlockRegistry = blockRegistry;
        CtsToken = ctsToken;
        Expression = expression;
        _onHit = onHit;
        _onDone = onDone;
        Evaluator = evaluator;
        BlockRect = blockRect;
        WorldMetrics = worldMetrics;
        // ProcessChunk does not filter by BlockRect, so every block of a chunk it is given is
        // tested, including blocks that lie outside BlockRect.
        ChunkRect = BlockRect.ToChunkRect(WorldMetrics);
        Interlocked.Increment(ref InstanceCount);
    }

    public BlockRect BlockRect { get; }
    public IBlockStateExpressionEvaluator Evaluator { get; }
    public ParsedExpression Expression { get; }
    public IBlockRegistry BlockRegistry { get; }
    public CancellationToken CtsToken { get; }

    public ChunkRect ChunkRect { get; }
    public int GroupId { get; }

    public void ChunkLoadError(ChunkPoint chunkPoint)
    {
    }

    public async Task DoneAsync()
    {
        // Throws OperationCanceledException when the request's own token is cancelled, so the
        // completion callback is not invoked in that case.
        CtsToken.ThrowIfCancellationRequested();

        await _onDone(this).ConfigureAwait(false);
    }

    public void Prepare()
    {
    }

    public async Task PreprocessChunkAsync(IWorldChunk chunk, ChunkPreprocessState state)
    {
    }

    public void ChunkLoaderInit(ChunkLoaderOptions chunkLoaderOptions)
    {
    }

    public WorldMetrics WorldMetrics { get; }

    public void ProcessChunk(ChunkPoint chunkPoint, IWorldChunk chunk, CancellationToken ctsToken)
    {
        // Either the request token or the per-call token stops work. Both are checked only before
        // scanning, so once a chunk is under way it is scanned to the end.
        if (CtsToken.IsCancellationRequested || ctsToken.IsCancellationRequested)
        {
            return;
        }

        if (chunk.Sections.Count == 0)
        {
            return;
        }

        using var ctsBoth = CancellationTokenSource.CreateLinkedTokenSource(CtsToken, ctsToken);
        var chunkOriginBlock = chunkPoint.ToBlockRect(WorldMetrics).TopLeft;

        foreach (var section in chunk.Sections)
        {
            // The palette works as a cheap pre-test: if no state in it matches, the section is
            // skipped. Otherwise every block is tested, and sections without a palette are always
            // tested block by block.
            if (section.HasBlockPalette)
            {
                bool mightContainHit = false;
                Span<int> palette = section.GetBlockPalette();

                for (int pl = 0; pl < palette.Length; ++pl)
                {
                    var blockStateIndexInPalette = palette[pl];
                    var blockState = BlockRegistry.GetBlockState(blockStateIndexInPalette);

                    if (Evaluator.Match(Expression, blockState))
                    {
                        mightContainHit = true;

                        break;
                    }
                }

                if (!mightContainHit)
                {
                    continue;
                }
            }

            for (int slicePartX = 0; slicePartX < WorldMetrics.BlocksPerChunk; ++slicePartX)
            {
                for (int slicePartZ = 0; slicePartZ < WorldMetrics.BlocksPerChunk; ++slicePartZ)
                {
                    for (int slicePartY = 0; slicePartY < WorldMetrics.BlocksPerSection; ++slicePartY)
                    {
                        // Indices without a value are skipped, so they never produce a hit.
                        var blockStateIndex = section.GetBlockStateIndex(slicePartX, slicePartZ, slicePartY);

                        if (blockStateIndex.HasValue)
                        {
                            var blockState = BlockRegistry.GetBlockState(blockStateIndex.Value);

                            if (Evaluator.Match(Expression, blockState))
                            {
                                int blockX = chunkOriginBlock.X + slicePartX;
                                int blockZ = chunkOriginBlock.Z + slicePartZ;
                                // Section-relative Y becomes world Y. For example, with 16 blocks
                                // per section, SectionY -2 and slicePartY 3 give -32 + 3 = -29. X
                                // and Z are offsets from the chunk's top-left block.
                                int blockY = (section.SectionY * WorldMetrics.BlocksPerSection) + slicePartY;

                                _onHit(this, blockState, blockX, blockZ, blockY);
                            }
                        }
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        // Exchange sets the flag and returns the previous value, so a second Dispose throws
        // ObjectDisposedException and the counter is decremented only once per instance.
        ObjectDisposedException.ThrowIf(Interlocked.Exchange(ref _disposed, 1) != default, this);
        Interlocked.Decrement(ref InstanceCount);
    }
}
