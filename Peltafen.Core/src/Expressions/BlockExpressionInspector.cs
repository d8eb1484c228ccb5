/*
 * Reports whether a parsed block expression depends on block properties, which a block's identity
 * alone cannot settle. It walks the tree recursively: bracketed predicates answer true, names
 * answer false, and logical operators of every kind answer true if any operand does. Tag nodes are
 * expanded through the block tag registry, and each tag's selector is inspected in turn.
 */
using Peltafen.Core.Tags;

namespace Peltafen.Core.Expressions;

public class BlockExpressionInspector
{
    private readonly ITagRegistry _blockTagRegistry;

    public BlockExpressionInspector(ITagRegistry blockTagRegistry)
    {
        _blockTagRegistry = blockTagRegistry;
    }

    public bool HasPropertyPredicates(ParsedExpression expression)
    {
        return InternalHasPropertyPredicates(expression);
    }

    private bool InternalHasPropertyPredicates(ParsedExpression expression)
    {
        switch (expression)
        {
            case ParsedNameExpression nameExpression:
                return false;
            case ParsedTagExpression tagExpression:
                // Uses the resolved tag name, so this depends on a resolver having run first; one
                // tag selector with properties is enough to make the whole tag count.
                return _blockTagRegistry.GetTags(tagExpression.ResolvedTagName).Any(tn => InternalHasPropertyPredicates(tn.SelectorExpression));
            case ParsedPropsExpression:
                return true;
            case ParsedLogicalAndOperation andExpression:
                return InternalHasPropertyPredicates(andExpression.Left) || InternalHasPropertyPredicates(andExpression.Right);
            case ParsedLogicalOrOperation orExpression:
                return InternalHasPropertyPredicates(orExpression.Left) || InternalHasPropertyPredicates(orExpression.Right);
            case ParsedLogicalXorOperation xorExpression:
                return InternalHasPropertyPredicates(xorExpression.Left) || InternalHasPropertyPredicates(xorExpression.Right);
            case ParsedLogicalNegateOperation negateExpression:
                return InternalHasPropertyPredicates(negateExpression.Operand);

            default:
                throw new InvalidOperationException("Unknown expression type " + expression.GetType().Name);
        }
    }
}
