/*
 * Lists pattern kinds, from exact and affix matches to contains, any, regex and empty.
 */
namespace Peltafen.Core.Expressions;

public enum PatternKind
{
    Exact = 0,
    StartsWith,
    EndsWith,
    StartsAndEndsWith,
    Contains,
    Any,
    Regex,
    Empty
}
