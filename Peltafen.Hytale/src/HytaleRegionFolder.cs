/*
 * Lists and names region files in a folder whose names encode X and Z as "X.Z.region.bin".
 * Enumeration parses each matching name, keeps those within the coordinate limit and yields the
 * file names or their parsed RegionPoint values. GetRegionFileName builds the same pattern in
 * reverse.
 */
using System.Collections;
using System.Globalization;
using Peltafen.Geometry;

namespace Peltafen.Hytale;

public class HytaleRegionFolder(string path)
{
    public string Path { get; } = System.IO.Path.GetFullPath(path);

    public IEnumerable<RegionPoint> EnumRegions(CancellationToken cancellationToken)
    {
        return EnumRegions(Path, cancellationToken);
    }

    public static IEnumerable<string> EnumRegionFileNames(string path, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(path))
        {
            // A missing folder yields an empty sequence rather than throwing.
            yield break;
        }
        
        foreach (var fileName in Directory.EnumerateFiles(path, "*.region.bin")
                     .Where(file =>
                         TryParseRegionFileName(file, out var region) && IsValidRegion(region)))
        {
            // Cancellation is checked only between files that passed the filter.
            cancellationToken.ThrowIfCancellationRequested();
            yield return fileName;
        }
    }
    
    public static IEnumerable<RegionPoint> EnumRegions(string path, CancellationToken cancellationToken)
    {
        return EnumRegionFileNames(path, cancellationToken).Select(ParseRegionFileName);
    }

    public static string GetRegionFileName(RegionPoint regionPoint, string extension)
    {
        // Invariant culture keeps the output independent of the current locale, e.g. (3, -2) with
        // ".region.bin" gives "3.-2.region.bin".
        return string.Create(CultureInfo.InvariantCulture, $"{regionPoint.X}.{regionPoint.Z}{extension}");
    }
    
    public static RegionPoint ParseRegionFileName(string fileName)
    {
        if (!TryParseRegionFileName(fileName, out var regionPoint))
        {
            throw new InvalidDataException("Error parsing region file name (\"" + fileName + "\")");
        }
        return regionPoint;
    }
    public static bool TryParseRegionFileName(string fileName, out RegionPoint regionPoint)
    {
        regionPoint = new RegionPoint(0, 0);
        var name = System.IO.Path
            .GetFileNameWithoutExtension(fileName);
        
        // GetFileNameWithoutExtension drops only ".bin", so "3.-2.region.bin" leaves
        // "3.-2.region", which must still end in ".region".
        if (!name.EndsWith(".region"))
        {
            return false;
        }
        // Splits at the first dot only: "3.-2" gives "3" and "-2", while "1.2.3" gives "1" and
        // "2.3", which then fails int parsing.
        var parts = (name[..^".region".Length]).Split('.', 2);
        if (parts.Length != 2)
        {
            return false;
        }
        if (!(int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var z)))
        {
            return false;
        }
        regionPoint = new RegionPoint(x, z);
        
        return true;
    }
    static bool IsValidRegion(RegionPoint regionPoint)
    {
        // Integer division, and both bounds are exclusive.
        var limit = 67108863 / WorldMetrics.Hytale.BlocksPerRegion;
        return regionPoint.Left > -limit && regionPoint.Left < limit && regionPoint.Top > -limit && regionPoint.Top < limit;
    }
    public string GetRegionFileName(RegionPoint regionPoint)
    {
        return System.IO.Path.Combine(Path, GetRegionFileName(regionPoint, ".region.bin"));
    }
}
