/*
 * Base for two-child operator nodes, where the internal Right setter lets the parser rewrite the
 * right side for tighter operators.
 */
namespace Peltafen.Core.Expressions;

public abstract class ParsedBinaryOperation:ParsedExpression
{
    protected ParsedBinaryOperation(ParsedExpression left, ParsedExpression right)
    {
        Left=left;
        Right=right;
    }

    public ParsedExpression Left { get; internal set; }

    public ParsedExpression Right { get; internal set; }
}
