/*
 * Caches, for any struct key, the tag associations that apply to it, plus a reverse index from
 * each tag to the keys it matched. EnsureGenerated starts generation once per key. GenerateTags
 * gets candidates from the tags function, solves each one with the match function and drops False
 * results. When removeNegatives is set, a '-' tag also retracts earlier matches of the name after
 * the dash. GetTags throws KeyNotFoundException for a key that was never generated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Peltafen.Common;
using Peltafen.Core.Expressions;

namespace Peltafen.Core.Tags;

public class TagAssociations<T> : ITagAssociations<T> where T : struct
{
    private readonly Func<TagAssociation, T, ParsedExpression> _matchFunc;
    private readonly Func<T, IReadOnlyList<TagAssociation>> _tagsFunc;
    private readonly bool _removeNegatives;

    private readonly ConcurrentDictionary<T, IReadOnlyList<TagAssociation>>
        _tagsByItem = new();

    /// <summary>
    /// Reverse index from tag to keys; the bool is true when the match depends on block state.
    /// </summary>
    private readonly ConcurrentDictionary<ITag, ConcurrentDictionary<T, bool>>
        _itemsByTag = new();

    private readonly ConcurrentDictionary<T, NonCapturingLazy<T, Task>> _generatorsByItem = new();

    public TagAssociations(
        Func<T, IReadOnlyList<TagAssociation>> tagsFunc,
        Func<TagAssociation, T, ParsedExpression> matchFunc,
        bool removeNegatives)
    {
        _matchFunc = matchFunc;
        _removeNegatives = removeNegatives;
        _tagsFunc = tagsFunc;
    }

    public IReadOnlyList<TagAssociation> GetTags(T item)
    {
        return _tagsByItem[item];
    }

    public IReadOnlyList<T> GetItems(ITag tag)
    {
        if (_itemsByTag.TryGetValue(tag, out var d))
        {
            return d.Keys.ToList();
        }

        return Array.Empty<T>();
    }

    private ConcurrentDictionary<T, bool> InternalGetItemsDictionary(ITag tag)
    {
        return _itemsByTag.GetOrAdd(tag, _ => new ConcurrentDictionary<T, bool>());
    }

    
    public Task EnsureGenerated(ReadOnlyMemory<T> items)
    {
        List<Task>? tasks = null;
        for (var i = 0; i < items.Length; i++)
        {
            var item = items.Span[i];
            // A plain lookup comes first, so the GetOrAdd factory runs only for keys without a
            // generator. The task's TryAdd keeps the first result stored for a key.
            if (!_generatorsByItem.TryGetValue(item, out var nonCapturingLazy))
            {
                nonCapturingLazy = _generatorsByItem.GetOrAdd(item,
                    (b) => new NonCapturingLazy<T, Task>(
                        x => Task.Run(() => _tagsByItem.TryAdd(x, GenerateTags(x))), b));
            }

            // Completed tasks, faulted ones included, are not waited on; only tasks still running
            // go into WhenAll.
            if (!nonCapturingLazy.Value.IsCompleted)
            {
                tasks ??= new();
                tasks.Add(nonCapturingLazy.Value);        
            }
        }

        return tasks == null ? Task.CompletedTask : Task.WhenAll(tasks);
    }

    public BlockMatchResult HasItem(ITag tag, T item)
    {
        if (!_itemsByTag.TryGetValue(tag, out var d))
        {
            return BlockMatchResult.No;
        }

        if (!d.TryGetValue(item, out var isStateDependent))
        {
            return BlockMatchResult.No;
        }

        if (!isStateDependent)
        {        
            return BlockMatchResult.YesStateIndependent;
        }
        
        return BlockMatchResult.YesStateDependent;
        
    }

    IReadOnlyList<TagAssociation> GenerateTags(T item)
    {
        var tagsToCheck = _tagsFunc.Invoke(item);

        List<TagAssociation>? stateDependentTags = null;

        // filtered[i] tells whether candidate i is still kept; each slot is written when its
        // candidate is visited, before any later step reads it.
        Span<bool> filtered = stackalloc bool[tagsToCheck.Count];

        var matchCount = 0;

        for (var i = 0; i < tagsToCheck.Count; i++)
        {
            var association = tagsToCheck[i];
            var solvedExpression = _matchFunc.Invoke(association, item);

            // Tag doesn't match the block
            if (solvedExpression == ParsedExpression.False)
            {
                filtered[i] = false;
                continue;
            }

            // Remove negative tags
            if (_removeNegatives && association.Tag.Name.Name[0] == '-')
            {
                filtered[i] = false;

                for (var j = 0; j < i; j++)
                {
                    if (filtered[j])
                    {
                        if (tagsToCheck[j].Tag.Name.Name ==
                            association.Tag.Name.Name.Substring(1))
                        {
                            filtered[j] = false;
                            matchCount--;
                            InternalGetItemsDictionary(
                                    tagsToCheck[j].Tag)
                                .TryRemove(item, out _);

                            if (stateDependentTags != null)
                            {
                                stateDependentTags.RemoveAll(x =>
                                    x.Tag == tagsToCheck[j].Tag);
                            }
                        }
                    }
                }

                continue;
            }

            filtered[i] = true;
            matchCount++;

            // If the same tag instance matches the key twice, TryAdd keeps the first flag.
            InternalGetItemsDictionary(association.Tag).TryAdd(item,
                solvedExpression != ParsedExpression.True);

            // The first state-dependent match creates the list and backfills it with the earlier
            // kept candidates, marked state independent; from then on every kept candidate is
            // appended.
            if (solvedExpression != ParsedExpression.True &&
                stateDependentTags == null)
            {
                // From here on the tags are state dependent,
                // set them all
                // set false for all previous values

                stateDependentTags =
                    new List<TagAssociation>(tagsToCheck.Count);
                for (var j = 0; j < i; j++)
                {
                    if (filtered[j])
                    {
                        stateDependentTags.Add(AssociationWithStateDependency(tagsToCheck[j], false, null));
                    }
                }
            }


            stateDependentTags?.Add(AssociationWithStateDependency(association, solvedExpression != ParsedExpression.True, solvedExpression != ParsedExpression.True ? solvedExpression : null));
        }

        if (matchCount == 0)
        {
            return Array.Empty<TagAssociation>();
        }

        if (stateDependentTags != null)
        {
            return stateDependentTags;
        }

        // Reached only when every kept candidate solved to True, so a compact array of
        // state-independent associations is enough.
        var tagsByItem = new TagAssociation[matchCount];
        var j2 = 0;
        for (var i = 0; i < filtered.Length; i++)
        {
            if (filtered[i])
            {
                tagsByItem[j2++] = AssociationWithStateDependency(tagsToCheck[i], false, null);
            }
        }

        return tagsByItem;
    }

    /// <summary>
    /// Returns the incoming struct as is when it is already state independent; otherwise it builds
    /// a new one that keeps SolvedExpression only in the state-dependent case.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static TagAssociation AssociationWithStateDependency(TagAssociation association, bool isStateDependent, ParsedExpression? solvedExpression)
    {
        // When the selector is no longer dependent on block states,
        // create a new version with IsStateDependent = false, otherwise reuse the instance
        
        if (isStateDependent)
        {
            return new TagAssociation() {Tag = association.Tag, IsStateDependent = true, SolvedExpression = solvedExpression};
        }
        
        if (!association.IsStateDependent)
        {
            return association;
        }

        return new TagAssociation() {Tag = association.Tag, IsStateDependent = false};
    }
}
