/*
 * Tests whether a parsed expression matches a given biome.
 */
using Peltafen.Level.Abstractions.BiomeRegistry;

namespace Peltafen.Core.Expressions;

public interface IBiomeExpressionEvaluator
{
    bool Match(ParsedExpression expression, IBiome biome);
}
