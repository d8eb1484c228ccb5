using System.IO;
using System.Linq;
using System.Collections.Generic;
using Peltafen.Minecraft.Level;

namespace Peltafen.Minecraft.Java;

/// <summary>
/// Utility methods for working with Java dimensions
/// </summary>
public static class JavaDimensions
{
    /// <summary>
    /// Enumerate all dimension ids in the specified level folder
    /// </summary>
    /// <param name="levelPath"></param>
    /// <returns></returns>
    public static IEnumerable<string> EnumDimensionIds(string levelPath)
    {
        // Check for overworld
        if(Directory.Exists(Path.Combine(levelPath, "region")))
            yield return Dimensions.Overworld;

        foreach(var dim in Directory
                    .EnumerateDirectories(levelPath)
                    .Select(Path.GetFileName)
                    .Where(d => d != null)
                    .Where(d => d.StartsWith("DIM", StringComparison.InvariantCultureIgnoreCase)))
        {
            // Dropping the three-letter prefix leaves the number, so "DIM-1" gives -1 and the
            // nether id. Folders whose suffix is not an integer are skipped.
            if(int.TryParse(dim[3..], out var dimNumber))
                yield return Dimensions.NumberToId(dimNumber);
        }
    }

    /// <summary>
    /// Get the path for the dimension folder with the given dimension id
    /// </summary>
    /// <param name="levelPath"></param>
    /// <param name="dimensionId"></param>
    /// <returns></returns>
    public static string GetDimensionPath(string levelPath, string dimensionId)
    {
        // The overworld lives in the level root.
        if(string.IsNullOrEmpty(dimensionId))
            return levelPath;

        // Check for known dimensions
        switch(dimensionId)
        {
            case Dimensions.Overworld:
                return levelPath;
            case Dimensions.End:
                return Path.Combine(levelPath, "DIM1");
            case Dimensions.Nether:
                return Path.Combine(levelPath, "DIM-1");
            default:
                // Other ids become "DIM" plus the id, so "7" maps to DIM7, the folder
                // EnumDimensionIds reads back as "7".
                return Path.Combine(levelPath, $"DIM{dimensionId}");
        }
    }
}
