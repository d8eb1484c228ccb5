using Peltafen.Common;
using Peltafen.Level;

namespace Peltafen.AvaloniaApp.Screens.Settings;

// The game files chosen in the settings (or, while none is chosen, the defaults the settings show) that the engines
// of a world opened afterwards load: WorkspaceMap.CreateAsync(..., JavaClientJar, BedrockVanillaResourcePack, HytaleAssetsZipFile, ...).
public static class EngineFiles
{
    public static string? JavaClientJar(GuiSettings settings) =>
        settings.JavaClientJar.NullIfEmptyOrWhitespace() ?? DefaultJavaClientJar(settings.JavaInstallationPath);

    // The newest installed version's client JAR under the installation path (the default one when none is set).
    public static string? DefaultJavaClientJar(string? installationPath) =>
        new InstalledJavaVersions(Serilog.Log.Logger, installationPath.NullIfEmptyOrWhitespace()).LatestVersion?.MinecraftJarFileName;

    public static string? BedrockVanillaResourcePack(GuiSettings settings) => settings.BedrockVanillaResourcePack.NullIfEmptyOrWhitespace();

    public static string? HytaleAssetsZipFile(GuiSettings settings) =>
        settings.HytaleAssetsZipFile.NullIfEmptyOrWhitespace()
        ?? HytaleInstallation.GetLatestPreReleaseAssetsZip(settings.HytaleInstallationPath.NullIfEmptyOrWhitespace() ?? HytaleInstallation.GetHytalePath());
}
