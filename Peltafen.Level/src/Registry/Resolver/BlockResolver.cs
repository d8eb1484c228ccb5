/*
 * Decides whether a block satisfies a target string. Comma-separated entries are alternatives, and
 * within an entry every space-separated expression must match. An expression is either a name
 * pattern handed to the name matcher or a '#' tag reference, and a leading '!' negates it. Tags
 * are resolved either from precomputed block-tag associations or by recursively evaluating each
 * tag's own target, with a per-thread set of in-progress tags breaking cycles.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.Resolver;
using Peltafen.Level.Abstractions.Tags;

namespace Peltafen.Level.Registry.Resolver;
public class BlockResolver : IBlockResolver
{
    private readonly ConcurrentDictionary<IBlock, List<IBlockTag>> _blockTags;
	private ThreadLocal<bool> _gettingTagsForBlock;
	private readonly ThreadLocal<HashSet<IBlockTag>> _visitingTags = new(() => new HashSet<IBlockTag>());
	private char[] _targetSeparators = new char[] { ',' };
    private char[] _patternSeparators = new char[] { ' ' };
    public BlockResolver(IBlockNameMatcher blockNameMatcher, IBlockTagRegistry blockTagRegistry)
    {
        BlockNameMatcher = blockNameMatcher;
        BlockTagRegistry = blockTagRegistry;
        _blockTags = new();
        _gettingTagsForBlock = new();
    }

    public IBlockNameMatcher BlockNameMatcher { get; }
    public IBlockTagAssociations? BlockTagAssociations { get; set; }
    public IBlockTagRegistry BlockTagRegistry { get; }
    public bool IsTargetMatchBlock(string target, IBlock block, bool useBlockTagAssociations = true)
    {
        // For "#logs stone*, dirt" the entries are "#logs stone*" and " dirt"; the empty entries
        // that doubled commas produce are skipped.
        var targets = new StringTokenizer(target, _targetSeparators);
        foreach (var entryPattern in targets)
            if (!entryPattern.AsSpan().IsEmpty)
                if (IsPatternMatchBlock(entryPattern, block, useBlockTagAssociations))
                    return true;
        return false;
    }

    private bool IsPatternMatchBlock(StringSegment pattern, IBlock block, bool useBlockTagAssociations)
    {
        var expressions = new StringTokenizer(pattern, _patternSeparators);
        foreach (var expression in expressions)
            if (!expression.AsSpan().IsEmpty)
                if (!IsExpressionMatchBlock(expression, block, useBlockTagAssociations))
                    return false;
        // An entry made only of spaces yields no expressions and so matches every block.
        return true;
    }

    private bool IsExpressionMatchBlock(StringSegment expr, IBlock block, bool useBlockTagAssociations)
    {
        var isNegated = false;
        if (expr[0] is '!')
        {
            isNegated = true;
            expr = expr.Subsegment(1);
			// A bare "!" matches nothing.
			if (expr.AsSpan().IsEmpty || expr.AsSpan().IsWhiteSpace())
				return false;
        }

        if (expr[0] is '#')
        {
            var tags = BlockTagRegistry.GetTags(expr);
            // An unknown tag matches no block, so its negation matches every block.
            if (tags is null || tags.Count == 0)
                return isNegated;
            
            // Requires the associations to have been generated for this block.
            if (useBlockTagAssociations && BlockTagAssociations is not null)
            {
                foreach (var tag2 in BlockTagAssociations.GetTags(block))
                    if (tags.Contains(tag2))
                        return !isNegated;
                return isNegated;
            }

            var visiting = _visitingTags.Value!;
            foreach (var tag in tags)
            {
                // A tag already being evaluated further up this thread's stack is skipped, so tags
                // whose targets refer to each other terminate instead of recursing forever.
                if (!visiting.Add(tag))
                    continue;
                try
                {
                    if (IsTargetMatchBlock(tag.Target, block, useBlockTagAssociations))
                        return !isNegated;
                }
                finally
                {
                    // Removing the tag on exit limits the guard to the current chain, so sibling
                    // branches can evaluate the same tag again.
                    visiting.Remove(tag);
                }
            }
            return isNegated;
        }

        // XOR flips the name match when the expression is negated: "!oak*" against "oak_log" gives
        // true ^ true = false.
        return BlockNameMatcher.IsMatch(expr, block) ^ isNegated;
    }
}
