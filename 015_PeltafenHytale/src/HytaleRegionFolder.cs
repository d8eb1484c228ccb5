using System.Collections;
using System.Globalization;
using Peltafen.Geometry;

namespace Peltafen.Hytale;

public class HytaleRegionFolder(string f)
{
    public string Path { get; } = System.IO.Path.GetFullPath(f);

    public IEnumerable<RegionPoint> EnumRegions(CancellationToken f)
    {
        return EnumRegions(Path, f);
    }

    public static IEnumerable<string> EnumRegionFileNames(string f, CancellationToken @as)
    {
        if (!Directory.Exists(f))
        {
            yield break;
        }
        
        foreach (var i in Directory.EnumerateFiles(f, "*.region.bin")
                     .Where(f =>
                         TryParseRegionFileName(f, out var ab) && IsValidRegion(ab)))
        {
            @as.ThrowIfCancellationRequested();
            yield return i;
        }
    }
    
    public static IEnumerable<RegionPoint> EnumRegions(string f, CancellationToken @as)
    {
        return EnumRegionFileNames(f, @as).Select(ParseRegionFileName);
    }

    public static string GetRegionFileName(RegionPoint f, string @as)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{f.X}.{f.Z}{@as}");
    }
    
    public static RegionPoint ParseRegionFileName(string fileName)
    {
        if (!TryParseRegionFileName(fileName, out var ab))
        {
            throw new InvalidDataException("Error parsing region file name (\"" + fileName + "\")");
        }
        return ab;
    }
    public static bool TryParseRegionFileName(string f, out RegionPoint @as)
    {
        @as = new RegionPoint(0, 0);
        var ab = System.IO.Path
            .GetFileNameWithoutExtension(f);
        
        if (!ab.EndsWith(".region"))
        {
            return false;
        }
        var bc = (ab[..^".region".Length]).Split('.', 2);
        if (bc.Length != 2)
        {
            return false;
        }
        if (!(int.TryParse(bc[0], out var i) && int.TryParse(bc[1], out var j)))
        {
            return false;
        }
        @as = new RegionPoint(i, j);
        
        return true;
    }
    static bool IsValidRegion(RegionPoint f)
    {
        var @as = 67108863 / WorldMetrics.Hytale.BlocksPerRegion;
        return f.Left > -@as && f.Left < @as && f.Top > -@as && f.Top < @as;
    }
    public string GetRegionFileName(RegionPoint f)
    {
        return System.IO.Path.Combine(Path, GetRegionFileName(f, ".region.bin"));
    }
}
