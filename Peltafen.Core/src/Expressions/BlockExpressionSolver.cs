/*
 * Partially evaluates a parsed expression for one block, before any block state is known. Names
 * and tags that the block settles collapse to the shared True or False values, and property
 * predicates are kept as they are. The logical operators then fold constants away, so the result
 * is either a constant or a smaller expression that depends only on state properties. Tag answers
 * come from the block tag associations: a state-independent tag decides at once, while the solved
 * expressions of state-dependent tags are joined by OR.
 */
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Expressions;

public class BlockExpressionSolver: IBlockExpressionSolver
{
    private readonly ITagRegistry _blockTagRegistry;
    private readonly BlockTagAssociations _blockTagAssociations;

    public BlockExpressionSolver(ITagRegistry blockTagRegistry, BlockTagAssociations blockTagAssociations)
    {
        _blockTagRegistry = blockTagRegistry;
        _blockTagAssociations = blockTagAssociations;
    }

    public ParsedExpression SolveForBlock(ParsedExpression expression, IBlock block)
    {
        return InternalSolveForBlock(expression, block);
    }

    /// <summary>
    /// Example: for block stone, stone [axis=y] solves to AND(True, props), which reduces to the
    /// [axis=y] predicate alone; for block sand the same input gives False.
    /// </summary>
    private ParsedExpression InternalSolveForBlock(ParsedExpression expression, IBlock block)
    {
        switch (expression)
        {
            case ParsedNameExpression nameExpression:
                return nameExpression.IsMatch(block.NamespaceOnly, block.NameOnly)
                    ? ParsedExpression.True
                    : ParsedExpression.False;
            case ParsedTagExpression tagExpression:
                return SolveTagForBlock(tagExpression, block);
            case ParsedPropsExpression:
                return expression;
            case ParsedLogicalAndOperation andExpression:
            {
                var left = InternalSolveForBlock(andExpression.Left, block);
                var right = InternalSolveForBlock(andExpression.Right, block);
                // False on either side decides the AND regardless of the other side; a True side
                // drops out, leaving the other operand.
                if (left == ParsedExpression.False || right == ParsedExpression.False)
                    return ParsedExpression.False;
                if (left == ParsedExpression.True)
                    return right;
                if (right == ParsedExpression.True)
                    return left;
                return new ParsedLogicalAndOperation(left, right);
            }
            case ParsedLogicalOrOperation orExpression:
            {
                var left = InternalSolveForBlock(orExpression.Left, block);
                var right = InternalSolveForBlock(orExpression.Right, block);
                // True on either side decides the OR; a False side drops out.
                if (left == ParsedExpression.True || right == ParsedExpression.True)
                    return ParsedExpression.True;
                if (left == ParsedExpression.False)
                    return right;
                if (right == ParsedExpression.False)
                    return left;
                return new ParsedLogicalOrOperation(left, right);
            }
            case ParsedLogicalXorOperation xorExpression:
            {
                var left = InternalSolveForBlock(xorExpression.Left, block);
                var right = InternalSolveForBlock(xorExpression.Right, block);
                if (left == ParsedExpression.True && right == ParsedExpression.True)
                    return ParsedExpression.False;
                if (left == ParsedExpression.True && right == ParsedExpression.False)
                    return ParsedExpression.True;
                if (left == ParsedExpression.False && right == ParsedExpression.True)
                    return ParsedExpression.True;
                if (left == ParsedExpression.False && right == ParsedExpression.False)
                    return ParsedExpression.False;
                // XOR is folded only when both sides are constants; a constant beside a residual
                // expression is kept inside a new XOR node, so results can still contain True or
                // False leaves.
                return new ParsedLogicalXorOperation(left, right);
            }
            case ParsedLogicalNegateOperation negateExpression:
            {
                var operand = InternalSolveForBlock(negateExpression.Operand, block);
                if (operand == ParsedExpression.True)
                    return ParsedExpression.False;
                if (operand == ParsedExpression.False)
                    return ParsedExpression.True;
                // A residual operand is wrapped in a fresh negation node; no branch modifies the
                // input tree.
                return new ParsedLogicalNegateOperation(operand);
            }

            default:
                throw new InvalidOperationException("Unknown expression type " + expression.GetType().Name);
        }
    }

    private ParsedExpression SolveTagForBlock(ParsedTagExpression tagExpression, IBlock block)
    {
        var tagName = tagExpression.ResolvedTagName;
        // A tag the resolver could not find never matches a block.
        if (tagName == null)
            return ParsedExpression.False;
        
        // A tag that applies to the block in every state is decided without looking at the
        // state-dependent list.
        var stateIndependentTags = _blockTagAssociations.GetBlockStateIndependentTagNamesForBlock(block.Index);
        if (stateIndependentTags.Contains(tagName))
            return ParsedExpression.True;
        
        var stateDependentTags = _blockTagAssociations.GetBlockStateDependentTagsForBlock(block.Index);
        // Starting from False means that with no matching association the tag is false; each
        // non-false result is OR-ed onto the accumulated expression, and a True ends the search.
        var orExpression = ParsedExpression.False;
        for (int i = 0; i < stateDependentTags.Count; i++)
        {
            var tagAssociation = stateDependentTags[i];
            if (tagAssociation.Tag.Name != tagName)
                continue;

            // Each association's stored expression is solved against this block before it is
            // combined.
            var expression = InternalSolveForBlock(tagAssociation.SolvedExpression, block);
            if (expression == ParsedExpression.False)
                continue;
            if (expression == ParsedExpression.True)
                return ParsedExpression.True;
            
            orExpression = orExpression == ParsedExpression.False 
                ? expression 
                : new ParsedLogicalOrOperation(orExpression, expression);
        }

        return orExpression;
    }
}
