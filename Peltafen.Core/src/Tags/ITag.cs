/*
 * A named tag with a selector string, its parsed expression, and whether it depends on block
 * state.
 */
using Peltafen.Core.Expressions;

namespace Peltafen.Core.Tags;

public interface ITag
{
    TagName Name { get; }
    string Selector { get; }
    ParsedExpression SelectorExpression { get; }
    bool IsStateDependent { get; }
}
