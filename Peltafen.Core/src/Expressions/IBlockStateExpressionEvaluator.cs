/*
 * Tests whether a parsed expression matches a given block state.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Expressions
{
    public interface IBlockStateExpressionEvaluator
    {
        bool Match(ParsedExpression expression, IBlockState blockState);
    }
}
