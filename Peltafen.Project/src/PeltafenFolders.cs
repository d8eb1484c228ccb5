/*
 * Fixed folder paths, computed once: a per-user local data folder, a map settings folder inside
 * it, and a temp-path tile cache.
 */
namespace Peltafen.Project;

public static class PeltafenFolders
{
    public static string Local { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "peltaFen");

    public static string LocalMapSettings { get; } = Path.Combine(
        Local,
        "mapsettings");

    public static string TransientTileCache { get; } = Path.Combine(
        Path.GetTempPath(),
        "peltafen.net",
        "tempcache");
}
