/*
 * Pairs a compiled style with the selector expression as solved for one block.
 */
using Peltafen.Core.Expressions;

namespace Peltafen.Core.Render.Terrain.StyleGenerator;

public struct CompiledStyleRef
{
    public CompiledStyle Style { get; init; }
    public ParsedExpression SolvedExpression { get; init; }
}
