using Peltafen.Core.Expressions;

namespace Peltafen.Core.Tags;

/// <summary>
/// Tag and IsStateDependent are required, so both must be set whenever one is created.
/// </summary>
public struct TagAssociation
{
    public required ITag Tag { get; init; }
    public required bool IsStateDependent { get; init; }

    // The state dependent part of the selector expression when IsStateDependent is true
    public ParsedExpression? SolvedExpression { get; init; }
}
