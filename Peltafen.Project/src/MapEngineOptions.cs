/*
 * Optional render settings; a null altitude falls back to the dimension's own value, and settings
 * are raw strings.
 */
namespace Peltafen.Project;

public record MapEngineOptions
{
    public int? AltitudeMax { get; init; }

    public int? AltitudeMin { get; init; }

    public int? AltitudeMountain { get; init; }

    public int? AltitudeSea { get; init; }

    public IReadOnlyDictionary<string, string>? StylesheetSettings { get; init; }
}
