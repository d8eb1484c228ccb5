/*
 * Builds world-save folder paths for Bedrock installs on Windows, and every other platform gets
 * null or an empty sequence. GetSavesPath and GetBetaSavesPath return fixed per-package paths
 * under local application data without checking that they exist. GetSavesPaths instead scans a
 * per-user folder under roaming application data and yields only aliases whose worlds folder
 * exists. The methods share no state.
 */
using System.Runtime.InteropServices;

namespace Peltafen.Level;

public static class BedrockInstallation
{
    public static string? GetSavesPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Microsoft store version
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", "Microsoft.MinecraftUWP_8wekyb3d8bbwe", "LocalState", "games", "com.mojang", "minecraftWorlds");
        }

        return null;
    }

    /// <summary>
    /// This is a lazy iterator, so the directory checks run on each enumeration rather than at call
    /// time. Each item pairs a worlds folder with its alias folder's name; for example,
    /// ...\Users\User1 gives the alias "User1".
    /// </summary>
    public static IEnumerable<(string WorldsPath, string UserAlias)> GetSavesPaths(bool beta)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // new launcher version
            string usersPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                beta ? "Minecraft Bedrock Preview" : "Minecraft Bedrock", "Users");

            if (!Directory.Exists(usersPath))
            {
                yield break;
            }

            foreach (string userAliasPath in Directory.EnumerateDirectories(usersPath))
            {
                string worldsPath = Path.Combine(userAliasPath, "games", "com.mojang", "minecraftWorlds");
                if (Directory.Exists(worldsPath))
                {
                    yield return (WorldsPath: worldsPath, UserAlias: Path.GetFileName(userAliasPath));
                }
            }
        }
    }

    public static string? GetBetaSavesPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Microsoft store version
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Packages", "Microsoft.MinecraftWindowsBeta_8wekyb3d8bbwe", "LocalState", "games", "com.mojang", "minecraftWorlds");
        }

        return null;
    }
}
