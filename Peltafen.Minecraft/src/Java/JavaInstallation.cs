using System.IO;
using System.Runtime.InteropServices;

namespace Peltafen.Minecraft.Java;

/// <summary>
/// Cross platform access to vanilla Java installation paths
/// </summary>
public static class JavaInstallation
{
    /// <summary>
    /// Get the path where vanilla minecraft data is stored
    /// </summary>
    /// <returns></returns>
    public static string? GetMinecraftPath()
    {
        // macOS keeps the data under Library/Application Support, with no leading dot.
        if(RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support",
                "minecraft");
        }
        
        // Windows uses the roaming application data folder.
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        }

        // Any other platform, Linux included, uses a dot folder in the home directory.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".minecraft");
    }

    /// <summary>
    /// Get the path where vanilla minecraft saves are stored
    /// </summary>
    /// <returns></returns>
    public static string? GetSavesPath()
    {
        var minecraftPath = GetMinecraftPath();
        if (minecraftPath == null)
        {
            return null;
        }
        return Path.Combine(minecraftPath, "saves");
    }
}
