/*
 * Adds Java generator and version fields, each of them nullable, to the common world properties.
 */
namespace Peltafen.Level.Abstractions.DataSources;

public interface IJavaWorldProperties : IWorldProperties
{
    string? GeneratorName { get; }

    int? DataVersion { get; }

    int? Version { get; }

    string? VersionName { get; }

    int? VersionId { get; }

    string? VersionSeries { get; }

    int? VersionSnapshot { get; }
}
