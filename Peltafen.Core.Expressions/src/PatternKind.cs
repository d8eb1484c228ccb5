/*
 * Strategies that PatternMatcher's constructor chooses among, from plain equality up to a compiled
 * regular expression.
 */
namespace Peltafen.Core.Expressions;

public enum PatternKind
{
    Equals,
    StartsWith,
    EndsWith,
    StartsAndEndsWith,
    Contains,
    Any,
    Regex,
    Empty
}
