/*
 * Maps between dimension ids and folders in a Java world save. Enumeration yields the overworld if
 * a region folder sits at the root, then each DIM folder with an integer suffix, then every
 * namespace/name folder under dimensions that contains a region folder. Path lookup goes the other
 * way and prefers the namespaced folder when it exists on disk.
 */
namespace Peltafen.Level.DataSources.Java;

public static class JavaGameFolder
{
    public static IEnumerable<string> EnumDimensionIds(string levelPath)
    {
        if (Directory.Exists(Path.Combine(levelPath, "region")))
        {
            yield return "minecraft:overworld";
        }
        
        // The prefix match ignores case, so dim1 qualifies as well as DIM1.
        var dims = Directory.EnumerateDirectories(levelPath)
                   .Select(Path.GetFileName)
                   .Where(d => d != null)
                   .Where(d => d!.StartsWith("DIM", StringComparison.InvariantCultureIgnoreCase));

        foreach (var levelDimensionDir in dims)
        {
            // The text after the three-letter prefix must parse as an integer: DIM-1 gives -1,
            // while a folder such as DIM_old is skipped.
            if (int.TryParse(levelDimensionDir!.Substring(3), out var dimMc))
            {
                yield return Dimensions.JavaNumberToId(dimMc);
            }
        }

        var dimensionsPath = Path.Combine(levelPath, "dimensions");
        if (Directory.Exists(dimensionsPath))
        {
            var dimensionNamespaces = Directory.EnumerateDirectories(dimensionsPath)
                .Select(f => Path.GetFileName(f)!);

            foreach (var dimNamespace in dimensionNamespaces)
            {
                var dimNames = Directory.EnumerateDirectories(Path.Combine(dimensionsPath, dimNamespace))
                    .Select(f => Path.GetFileName(f)!);

                foreach (var dimName in dimNames)
                {
                    var regionDir = Path.Combine(dimensionsPath, dimNamespace, dimName);

                    // Namespaced folders without a region subfolder are not reported as
                    // dimensions.
                    if (!Directory.Exists(Path.Combine(regionDir, "region")))
                    {
                        continue;
                    }

                    var worldDimensionName = $"{dimNamespace}:{dimName}";
                    yield return worldDimensionName;
                }
            }
        }
    }
    
    public static string GetDimensionPath(string levelPath, string dimensionId)
    {
        // A null or empty id maps to the save's root folder.
        if (string.IsNullOrEmpty(dimensionId))
        {
            return levelPath;
        }

        NamespaceParser.GetNameAndNamespace(dimensionId, out var ns, out var dim);
        // A namespaced id is tried as dimensions/<ns>/<name> first; for example, minecraft:the_end
        // resolves there only if that folder exists.
        if (ns != string.Empty)
        {
            var nsPath = Path.Combine(levelPath, "dimensions", ns, dim);
            if (Path.Exists(nsPath))
            {
                return nsPath;
            }
        }
        
        // Otherwise the three standard ids map to the legacy layout, and any other id is appended
        // to DIM unchanged, so 7 gives DIM7.
        return dimensionId switch
        {
            "minecraft:overworld" => levelPath,
            "minecraft:the_end" => Path.Combine(levelPath, "DIM1"),
            "minecraft:the_nether" => Path.Combine(levelPath, "DIM-1"),
            _ => Path.Combine(levelPath, $"DIM{dimensionId}"),
        };
    }
}
