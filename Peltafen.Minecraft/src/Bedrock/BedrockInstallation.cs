/*
 * Builds the Bedrock world-save folder path under the user's local application data on Windows; on
 * every other platform GetSavesPath returns null, so callers must check for it.
 */
namespace Peltafen.Minecraft.Bedrock;

using System;
using System.IO;
using System.Runtime.InteropServices;

public static class BedrockInstallation
{
    public static string GetSavesPath()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Packages\Microsoft.MinecraftUWP_8wekyb3d8bbwe\LocalState\games\com.mojang\minecraftWorlds");
        return null;
    }
}
