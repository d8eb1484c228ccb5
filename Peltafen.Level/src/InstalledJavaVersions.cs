/*
 * Discovers installed Java Edition versions at construction by reading the version manifest and
 * keeping only the entries whose jar exists. The results are indexed by id, and the entry with the
 * newest release time becomes LatestVersion; neither changes after the constructor. A missing
 * path, file or array is logged and yields an empty set. An unreadable file or malformed JSON
 * propagates as an exception.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Serilog;

namespace Peltafen.Level;

public class InstalledJavaVersions
{
    protected readonly ILogger Logger;

    public InstalledJavaVersions(ILogger logger, string? minecraftInstallationPath = null)
    {
        Logger = logger.ForContext("SourceContext", "InstalledJavaVersions");

        // A blank path counts as unset, so auto-detection runs instead.
        if (string.IsNullOrWhiteSpace(minecraftInstallationPath))
        {
            minecraftInstallationPath = null;
        }

        // ToDictionary drives the lazy iterator, so all file IO happens here. A duplicate id in
        // the manifest throws an ArgumentException.
        Versions = GetInstalledVersions(minecraftInstallationPath)
            .ToDictionary(x => x.Id, x => x);
        Logger.Information("Found {count} installed versions", Versions.Count);

        // MaxBy returns null when no versions were found.
        LatestVersion = Versions.Values.MaxBy(x => x.ReleaseTimeUtc);
        if (LatestVersion == null)
        {
            Logger.Information("Latest version not found");
        }
        else
        {
            Logger.Information("Latest version is {version}", LatestVersion.Id);
        }
    }

    private IEnumerable<InstalledJavaVersion> GetInstalledVersions(string? minecraftInstallationPath)
    {
        Logger.Information("Looking for installed Minecraft Java Edition versions");
        string? rootPath = minecraftInstallationPath ?? JavaInstallation.GetMinecraftPath();

        if (rootPath == null)
        {
            Logger.Information("Minecraft installation path was not set and cannot be determined automatically");
            yield break;
        }

        Logger.Information("Installation path: {RootPath}", rootPath);

        string versionManifestFileName = Path.Combine(
            rootPath,
            "versions",
            "version_manifest_v2.json");

        if (!File.Exists(versionManifestFileName))
        {
            Logger.Information("Minecraft version manifest file not found");
            yield break;
        }

        if (JsonNode.Parse(File.ReadAllText(versionManifestFileName)) is not JsonObject rootNode)
        {
            Logger.Information("Cannot parse Minecraft version manifest file");
            yield break;
        }

        if (rootNode["versions"] is not JsonArray versionsNode)
        {
            Logger.Information("Versions array not found in Minecraft version manifest file");
            yield break;
        }

        foreach (var versionObjectNode in versionsNode.OfType<JsonObject>())
        {
            // An absent property or a JSON null skips the entry. A present value that is not a
            // JSON string makes GetValue throw an InvalidOperationException.
            string? id = versionObjectNode["id"]?.GetValue<string>();
            if (id == null)
            {
                continue;
            }

            string? type = versionObjectNode["type"]?.GetValue<string>();
            if (type == null)
            {
                continue;
            }

            string? releaseTimeString = versionObjectNode["releaseTime"]?.GetValue<string>();
            if (releaseTimeString == null)
            {
                continue;
            }

            // With RoundtripKind, a trailing Z gives Kind Utc, an explicit offset gives local time
            // with Kind Local, and no zone gives Unspecified.
            if (!DateTime.TryParse(releaseTimeString, null,
                    DateTimeStyles.RoundtripKind, out var releaseTime))
            {
                continue;
            }

            // For example, id "1.20" maps to versions/1.20/1.20.jar under the root. Manifest
            // entries with no jar on disk are skipped.
            string minecraftJarFileName = Path.Combine(rootPath, "versions", id, $"{id}.jar");
            if (!File.Exists(minecraftJarFileName))
            {
                continue;
            }

            yield return new InstalledJavaVersion
            {
                Id = id,
                Type = type,
                MinecraftJarFileName = minecraftJarFileName,
                ReleaseTimeUtc = releaseTime,
            };
        }
    }

    public InstalledJavaVersion? LatestVersion { get; }
    public IReadOnlyDictionary<string, InstalledJavaVersion> Versions { get; }
}
