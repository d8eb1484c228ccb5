/*
 * Computes the final tag-name list for each block state number. It starts from the block's
 * state-independent names and applies every state-dependent association whose solved expression
 * matches that state. Both inputs come from BlockTagAssociations, so that block's entry must be
 * generated first or GenerateEntry throws. EnsureGenerated passes this instance, as
 * IGeneratorFactory, to one GeneratorEntry per state. CreateGeneratorTask runs GenerateEntry on
 * the thread pool, and GenerateEntry calls Finished on that entry when done.
 */
using Microsoft.Extensions.ObjectPool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.Expressions;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Tags;

public class BlockStateTagNameAssociations : IGeneratorFactory
{
    protected readonly ILogger Logger;

    private readonly BlockTagAssociations _blockTagAssociations;
    private readonly IBlockRegistry _blockRegistry;
    /// <summary>
    /// Starts as null and must be set before generating any state whose block has state-dependent
    /// tags and properties.
    /// </summary>
    private IBlockStateExpressionEvaluator _blockStateExpressionEvaluator = null!;
    /// <summary>
    /// Result lists indexed by block state number; a null slot means the state is not generated
    /// yet.
    /// </summary>
    private readonly BucketArray<IReadOnlyList<TagName>> _entries = new(256);
    private readonly BucketArray<GeneratorEntry> _generators = new(256);

    public BlockStateTagNameAssociations(
        BlockTagAssociations blockTagAssociations,
        IBlockRegistry blockRegistry, ILogger logger)
    {
        _blockTagAssociations = blockTagAssociations;
        _blockRegistry = blockRegistry;
        Logger = logger.ForContext("SourceContext",
            nameof(BlockStateTagNameAssociations));
    }

    public void SetBlockStateExpressionEvaluator(IBlockStateExpressionEvaluator blockStateExpressionEvaluator)
    {
        _blockStateExpressionEvaluator = blockStateExpressionEvaluator;
    }
 
    
    async Task EnsureGeneratedAsyncFallback(Task uncompletedTask, ReadOnlyMemory<int> blockStates)
    {
        await uncompletedTask.ConfigureAwait(false);
        
        // Finish the rest after the first task completes
        for (int i = 0; i < blockStates.Length; i++)
        {
            var blockState = blockStates.Span[i];
            _generators.EnsureBucketCreatedForIndex(blockState);
            await _generators[blockState].EnsureStarted(this, blockState).ConfigureAwait(false);
        }
    }
    
    /// <summary>
    /// Stays synchronous while each generator has already succeeded. At the first unfinished task
    /// it returns that task if it belongs to the last state. Otherwise the fallback awaits that
    /// task and then each remaining state in order. A faulted task is not IsCompletedSuccessfully,
    /// so its exception reaches the caller.
    /// </summary>
    public Task EnsureGenerated(ReadOnlyMemory<int> blockStates)
    {
        var span = blockStates.Span;
        for (int i = 0; i < span.Length; i++)
        {
            var blockState = span[i];

            _generators.EnsureBucketCreatedForIndex(blockState);

            var t = _generators[blockState].EnsureStarted(this, blockState);
            if (!t.IsCompletedSuccessfully)
            {
                if (i == span.Length - 1)
                {
                    return t;
                }

                // If the first generator returns async, we have to wait for the completion
                return EnsureGeneratedAsyncFallback(t, blockStates.Slice(i + 1));
            }
        }

        return Task.CompletedTask;
    }

    public Task CreateGeneratorTask(int blockState)
    {
        return Task.Run(() => GenerateEntry(blockState));
    }

    public IReadOnlyList<TagName> GetTagNamesForBlockState(int blockState)
    {
        var entry = _entries[blockState];
        if (entry != null)
        {
            return entry;    
        }
        
        throw new InvalidOperationException(
            "Tag associations are not generated for blockstate " +
            _blockRegistry.GetBlockState(blockState).Block.Name);
    }
    
    
    
    public bool TagNameHasBlockState(TagName tagName, int blockState)
    {
        // TagName equality is by reference, so this finds only the same TagName instance, not one
        // with an equal Name string.
        return GetTagNamesForBlockState(blockState).Contains(tagName);
    }
    

    private void GenerateEntry(int blockState)
    {
        _entries.EnsureBucketCreatedForIndex(blockState);

        var blockIndex =
            _blockRegistry.GetBlockIndexFromState(blockState);

        var stateDependentTags =
            _blockTagAssociations.GetBlockStateDependentTagsForBlock(
                blockIndex);

        var stateIndependentTagNames
            = _blockTagAssociations.GetBlockStateIndependentTagNamesForBlock(
                blockIndex);

        // The state-independent list is published at once, so a reader can see it before the
        // state-dependent pass below replaces it.
        Volatile.Write(ref _entries[blockState], stateIndependentTagNames);

        // If the block has no state-dependent tags, or the state has no properties, the
        // state-independent list is the final result.
        if (stateDependentTags.Count == 0 ||
            _blockRegistry.GetBlockState(blockState).PropertiesList.Count == 0)
        {
            _generators[blockState].Finished();
            return;
        }

        List<TagName>? tagNames = null;

        for (var i = 0; i < stateDependentTags.Count; i++)
        {
            var tagAssociation = stateDependentTags[i];

            if (_blockStateExpressionEvaluator.Match(
                    tagAssociation.SolvedExpression!,
                    _blockRegistry.GetBlockState(blockState)))
            {
                // The list from BlockTagAssociations is copied on the first match, so the
                // additions and removals below never touch the shared per-block list.
                tagNames ??= stateIndependentTagNames.ToList();
                _entries[blockState] = tagNames;

                // A leading '-' removes the name after it: a matching '-solid' association drops
                // every 'solid' entry gathered so far.
                if (tagAssociation.Tag.Name.Name[0] == '-')
                {
                    // Remove
                    var targetName = tagAssociation.Tag.Name.Name.Substring(1);
                    tagNames.RemoveAll(t => t.Name == targetName);
                }
                else
                {
                    // Add
                    if (!tagNames.Contains(tagAssociation.Tag.Name))
                    {
                        tagNames.Add(tagAssociation.Tag.Name);
                    }
                }
            }
        }

        _generators[blockState].Finished();
    }
}
