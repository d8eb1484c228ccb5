/*
 * Resolves the game's install root for the current platform and derives the saves folders and
 * Assets.zip paths from it. On macOS, and on any platform other than Windows, the root is a fixed
 * folder under the user profile. On Windows a per-user registry value wins, with a roaming
 * application data folder as the fallback. None of the returned paths is checked for existence.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Peltafen.Level;

public static class HytaleInstallation
{
    public static string? GetHytalePath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support", "Hytale");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The key is disposed when the method returns. If the key or the value is absent, the
            // null chain falls through to the application data folder.
            using var registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Hypixel Studios\Hytale");
            return registry?.GetValue("GameInstallPath")?.ToString()
                ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Hytale");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "Hytale");
    }

    public static string? GetPreReleaseSavesPath()
    {
        var hytalePath = GetHytalePath();
        if (hytalePath is null)
        {
            return null;
        }

        return Path.Combine(hytalePath, "data", "pre-release", "Saves");
    }

    public static string? GetReleaseSavesPath()
    {
        var hytalePath = GetHytalePath();
        if (hytalePath is null)
        {
            return null;
        }

        return Path.Combine(hytalePath, "UserData", "Saves");
    }

    /// <summary>
    /// This overload resolves the root first and passes it on, while the pre-release overload
    /// passes null and lets ??= resolve it; both reach the same result.
    /// </summary>
    public static string? GetLatestReleaseAssetsZip()
        => GetLatestReleaseAssetsZip(GetHytalePath());

    [return: NotNullIfNotNull(nameof(hytalePath))]
    public static string? GetLatestReleaseAssetsZip(string? hytalePath)
    {
        if (hytalePath is not null)
        {
            return Path.Combine(
                hytalePath, "install", "release", "package", "game", "latest", "Assets.zip");
        }

        return null;
    }

    public static string? GetLatestPreReleaseAssetsZip()
        => GetLatestPreReleaseAssetsZip(null);

    [return: NotNullIfNotNull(nameof(hytalePath))]
    public static string? GetLatestPreReleaseAssetsZip(string? hytalePath)
    {
        hytalePath ??= GetHytalePath();

        if (hytalePath is not null)
        {
            return Path.Combine(
                hytalePath, "install", "pre-release", "package", "game", "latest", "Assets.zip");
        }

        return null;
    }
}
