/*
 * Solves every tag's selector against each block index and sorts the results into
 * state-independent tag names and state-dependent associations. The solver from
 * SetBlockExpressionSolver reduces each selector: False skips the tag, True adds the name
 * directly, and any other result keeps the residual expression for BlockStateTagNameAssociations
 * to evaluate per state. Tags are handled in list order, so a '-' tag only removes matches that
 * came before it. Both getters throw until a block has been generated through EnsureGenerated.
 */
using Peltafen.Core.Expressions;
using Peltafen.Level.Abstractions.BlockRegistry;
using CommunityToolkit.HighPerformance;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Serilog;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;

namespace Peltafen.Core.Tags;

public class BlockTagAssociations : IGeneratorFactory
{
    protected readonly ILogger Logger;
    private readonly IReadOnlyList<ITag> _tags;
    private readonly IBlockRegistry _blockRegistry;
    /// <summary>
    /// Starts as null; it must be set before the first GenerateEntry runs, since every selector is
    /// solved with it.
    /// </summary>
    private IBlockExpressionSolver _blockExpressionSolver = null!;
    public void SetBlockExpressionSolver(IBlockExpressionSolver blockExpressionSolver) => _blockExpressionSolver = blockExpressionSolver;

    private readonly BucketArray<List<TagAssociation>>
        _blockStateDependentTagAssociations = new(256);

    private readonly BucketArray<List<TagName>>
        _blockStateIndependentTagNames = new(256);

    private readonly BucketArray<GeneratorEntry> _generators = new(256);

    public BlockTagAssociations(IBlockRegistry blockRegistry, IReadOnlyList<ITag> tags, ILogger logger)
    {
        _blockRegistry = blockRegistry;
        _tags = tags;

        Logger = logger.ForContext("SourceContext", nameof(BlockTagAssociations));
    }

    public async Task EnsureGeneratedAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> blocks)
    {
        await uncompletedTask.ConfigureAwait(false);

        // Finish the rest after the first task completes
        for (int i = 0; i < blocks.Length; i++)
        {
            var block = blocks.Span[i];
            _generators.EnsureBucketCreatedForIndex(block);
            await _generators[block].EnsureStarted(this, block).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same fast path as the per-state class: synchronous while the generators have succeeded, then
    /// an async fallback that awaits the first unfinished task and the remaining blocks one by one.
    /// </summary>
    public Task EnsureGenerated(ReadOnlyMemory<int> blocks)
    {
        var span = blocks.Span;
        for (int i = 0; i < span.Length; i++)
        {
            var block = span[i];

            _generators.EnsureBucketCreatedForIndex(block);

            var t = _generators[block].EnsureStarted(this, block);
            if (!t.IsCompletedSuccessfully)
            {
                if (i == span.Length - 1)
                {
                    return t;
                }

                // If the first generator returns async, we have to wait for the completion
                return EnsureGeneratedAsyncFallback(t, blocks.Slice(i + 1));
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws InvalidOperationException while the block's slot is null; this is how
    /// BlockStateTagNameAssociations.GenerateEntry fails when it runs before this block is
    /// generated.
    /// </summary>
    public IReadOnlyList<TagName> GetBlockStateIndependentTagNamesForBlock(int block)
    {
        if (_blockStateIndependentTagNames[block] is {} l)
        {
            return l;
        }
        
        throw new InvalidOperationException(
            "Block Tag associations are not generated for block " + _blockRegistry.GetBlock(block).Name);
    }

    public IReadOnlyList<TagAssociation> GetBlockStateDependentTagsForBlock(
        int block)
    {
        if (_blockStateDependentTagAssociations[block] is {} l)
        {
            return l;
        }
        
        throw new InvalidOperationException(
            "Block Tag associations are not generated for block " + _blockRegistry.GetBlock(block).Name);
    }

    void GenerateEntry(int block)
    {
        _blockStateDependentTagAssociations.EnsureBucketCreatedForIndex(block);
        _blockStateIndependentTagNames.EnsureBucketCreatedForIndex(block);

        var blockStateDependent = new List<TagAssociation>();
        var blockStateIndependent = new List<TagName>();

        // Both lists are published empty and filled in place below, so a concurrent reader can
        // observe them part-filled.
        Volatile.Write(ref _blockStateDependentTagAssociations[block], blockStateDependent);
        Volatile.Write(ref _blockStateIndependentTagNames[block], blockStateIndependent);

        // Examine all tag selectors
        for (int j = 0; j < _tags.Count; j++)
        {
            var tag = _tags[j];
            var solved = _blockExpressionSolver.SolveForBlock(tag.SelectorExpression, _blockRegistry.GetBlock(block));

            if (solved == ParsedExpression.False)
            {
                // Not applicable
                continue;
            }
            
            if (solved == ParsedExpression.True)
            {
                // State independent
                if (tag.Name.Name[0] == '-' && blockStateIndependent is {Count:>0})
                {
                    // Remove
                    blockStateIndependent.RemoveAll(n => n.Name == tag.Name.Name.Substring(1));
                }
                else
                {
                    // Add tag name
                    if(blockStateIndependent.IndexOf(tag.Name) < 0)
                    {
                        blockStateIndependent.Add(tag.Name);
                    }
                }
            }
            else
            {
                // State dependent
                if (tag.Name.Name[0] == '-' && blockStateDependent is {Count:>0})
                {
                    // Remove a previous tag match
                    for (var i = blockStateDependent.Count - 1; i >= 0; i--)
                    {
                        var previously = blockStateDependent[i];
                        if (previously.Tag.Name.Name == tag.Name.Name.Substring(1))
                        {
                            blockStateDependent.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    blockStateDependent.Add(new TagAssociation()
                    {
                        Tag = tag,
                        IsStateDependent = solved != ParsedExpression.True,
                        SolvedExpression = solved != ParsedExpression.True ? solved : null
                    });
                }
            }
        }

        _generators[block].Finished();
    }



    public Task CreateGeneratorTask(int block)
    {
        return Task.Run(() => GenerateEntry(block));
    }
}
