/*
 * Result of matching a block: no, yes regardless of state, or yes depending on state; No is zero,
 * so a default value means no match.
 */
namespace Peltafen.Core.Tags;

public enum BlockMatchResult
{
    No = 0,
    YesStateIndependent,
    YesStateDependent
}
