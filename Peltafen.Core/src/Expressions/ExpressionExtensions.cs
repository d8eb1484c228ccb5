/*
 * Collects nodes of one type by recursing through binary and unary operators; operators are
 * matched before T, so only leaf nodes are ever returned, and Concat defers the walk until the
 * result is enumerated.
 */
namespace Peltafen.Core.Expressions;

public static class ExpressionExtensions
{
    public static IEnumerable<T> GetNodesOfType<T>(this ParsedExpression expression) where T : ParsedExpression
    {
        switch (expression)
        {
            case ParsedBinaryOperation binaryOperation:
                return binaryOperation.Left.GetNodesOfType<T>()
                    .Concat(binaryOperation.Right.GetNodesOfType<T>());

            case ParsedUnaryOperation unaryOperation:
                return unaryOperation.Operand.GetNodesOfType<T>();

            case T found:
                return [found];

            default:
                return [];
        }
    }
}
