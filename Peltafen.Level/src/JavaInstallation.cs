/*
 * Picks the default game folder for the platform and the saves folder inside it. That folder is
 * under Application Support on macOS, under roaming application data on Windows, and a dot-folder
 * in the home directory otherwise. Nothing is checked for existence.
 */
using System.Runtime.InteropServices;

namespace Peltafen.Level;

public static class JavaInstallation
{
    public static string? GetMinecraftPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "minecraft");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ".minecraft");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".minecraft");
    }

    public static string? GetSavesPath()
    {
        string? path = GetMinecraftPath();
        if (path == null)
        {
            return null;
        }

        // On Windows this gives the roaming application data folder plus .minecraft\saves.
        return Path.Combine(path, "saves");
    }
}
