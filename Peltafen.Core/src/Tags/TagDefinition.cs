/*
 * Carries a tag's name and selector text, plus optional debug data.
 */
namespace Peltafen.Core.Tags;

public class TagDefinition
{
    public required string Name { get; init; }

    public required string Selector { get; init; }
    public object? DebugInfo { get; init; }
}
