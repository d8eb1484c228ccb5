namespace Peltafen.Core.Expressions;

public enum PatternKind
{
    Equals = 0,
    StartsWith,
    EndsWith,
    StartsAndEndsWith,
    Contains,
    Any,
    Regex,
    Empty
}
