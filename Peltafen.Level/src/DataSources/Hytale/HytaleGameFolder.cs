/*
 * Yields each dimension id as the folder name of one subfolder of universe/worlds under the given
 * game folder.
 */
namespace Peltafen.Level.DataSources.Hytale;

public static class HytaleGameFolder
{
    public static IEnumerable<string> EnumDimensionIds(string path)
    {
        var worldsPath = Path.Combine(path, "universe", "worlds");
        foreach (var dimensionPath in Directory.EnumerateDirectories(worldsPath))
        {
            yield return Path.GetFileName(dimensionPath);
        }
    }
}
