/*
 * And node, rendered as "(a) && (b)", and that text also serves as its equality key.
 */
namespace Peltafen.Core.Expressions;

public class ParsedLogicalAndOperation:ParsedBinaryOperation
{
    public ParsedLogicalAndOperation(ParsedExpression left, ParsedExpression right):base(left, right)
    {
    }

    public override string ToString()
    {
        return $"({Left}) && ({Right})";
    }
}
