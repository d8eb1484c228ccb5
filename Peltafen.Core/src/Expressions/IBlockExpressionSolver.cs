/*
 * Turns a parsed expression into another parsed expression for a given block.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Expressions;

public interface IBlockExpressionSolver
{
    ParsedExpression SolveForBlock(ParsedExpression expression, IBlock block);
}
