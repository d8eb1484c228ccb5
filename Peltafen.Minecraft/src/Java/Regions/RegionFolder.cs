using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using Serilog;
using Peltafen.Geometry;
using Peltafen.Minecraft.Misc;

namespace Peltafen.Minecraft.FileFormats.Java;

/// <summary>
/// Utility methods for enumerating region files in a level
/// </summary>
public class RegionFolder
{
    public RegionFolder(string folderName, string fileExtension)
    {
        Path = folderName;
        FileExtension = fileExtension;
    }

    /// <summary>
    /// Name of the folder containing region files
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Extension of region files, .mca for default importers and .mcr for legacy
    /// </summary>
    public string FileExtension { get; }

    /// <summary>
    /// Results are lazy. A missing folder yields nothing. Files matching the pattern that fail to
    /// parse or fall outside the bounds are skipped silently. Cancellation is checked once per
    /// accepted file.
    /// </summary>
    public static IEnumerable<string> EnumRegionFileNames(string path,
        string fileExtension, CancellationToken ctsToken,
        IProgressHandler? progressHandler = null)
    {
        if(!Directory.Exists(path)) yield break;

        var regionCount = 0;

        foreach(var file in Directory.EnumerateFiles(path, "r.*" + fileExtension)
                    .Where(f => TryParseRegionFileName(f, out var r) && IsValidRegion(r)))
        {
            ctsToken.ThrowIfCancellationRequested();
            // The total is unknown while enumerating, so the fraction stays 0 and only the running
            // count advances.
            progressHandler?.Progress(0, $"{++regionCount:N0} regions found");
            yield return file;
        }
    }

    public static IEnumerable<RegionPoint> EnumRegions(string path,
        string fileExtension, CancellationToken ctsToken,
        IProgressHandler? progressHandler = null)
    {
        // Parsing cannot throw here because every name has already passed TryParseRegionFileName.
        return EnumRegionFileNames(path, fileExtension, ctsToken, progressHandler)
            .Select(ParseRegionFileName);
    }

    /// <summary>
    /// The hash is the SHA-256 of the 8-byte binary form of the last write time. It changes
    /// whenever that time changes, and the file's contents are never read.
    /// </summary>
    public static IEnumerable<Tuple<RegionPoint, RegionMetadata>> EnumRegionsWithMetadata(string path, string fileExtension)
    {
        foreach(var file in EnumRegionFileNames(path, fileExtension,
                    CancellationToken.None))
        {
            var fileInfo = new FileInfo(file);

            yield return Tuple.Create(ParseRegionFileName(file), new RegionMetadata
            {
                Timestamp = fileInfo.LastWriteTime,
                FileSize = (int)fileInfo.Length,
                Hash = Convert.ToHexString(
                    SHA256.HashData(BitConverter.GetBytes(fileInfo.LastWriteTime.ToBinary()))
                )
            });
        }
    }

    /// <summary>
    /// Get standard region file name from the given region location
    /// </summary>
    /// <param name="regionLocation"></param>
    /// <returns></returns>
    public static string GetRegionFileName(RegionPoint regionLocation, string fileExtension)
    {
        // Region (-1, 2) with ".mca" gives "r.-1.2.mca". The result has no folder part.
        return $"r.{regionLocation.X}.{regionLocation.Z}{fileExtension}";
    }

    /// <summary>
    /// Get the region location for a given region file name
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    /// <exception cref="InvalidDataException"></exception>
    public static RegionPoint ParseRegionFileName(string fileName)
    {
        if(!TryParseRegionFileName(fileName, out var regionLocation))
            throw new InvalidDataException("Error parsing region file name (\"" + fileName + "\")");
        return regionLocation;
    }

    /// <summary>
    /// Try to get the region location for a given region file name
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="r"></param>
    /// <returns></returns>
    public static bool TryParseRegionFileName(string fileName, out RegionPoint r)
    {
        // On failure, r is (0, 0).
        r = new RegionPoint(0, 0);

        var withoutExt = System.IO.Path.GetFileNameWithoutExtension(fileName);
        // Only the last extension is stripped, so "r.-1.2.mca" becomes "r.-1.2". The shortest
        // valid name is "r.0.0", which is 5 characters.
        if(withoutExt is not { Length: >= 5 } || withoutExt[..2] != "r.") return false;

        // Skip "r."
        withoutExt = withoutExt.Remove(0, 2);

        // Split from the X/Z seperator
        var withoutExtSplit = withoutExt.Split(new[] { '.' }, 2);

        // If we don't have exactly 2 elements, the file name is invalid
        if(withoutExtSplit.Length != 2) return false;

        // Parse X/Z
        if(!int.TryParse(withoutExtSplit[0], out var x) || !int.TryParse(withoutExtSplit[1], out var z)) return false;

        // The split keeps at most two parts, so "r.1.2.3" leaves "2.3" for Z, and that fails int
        // parsing.
        r = new RegionPoint(x, z);
        return true;
    }

    /// <summary>
    /// Check sanity constraints of region file name.
    /// </summary>
    /// <param name="regionPoint"></param>
    /// <returns></returns>
    private static bool IsValidRegion(RegionPoint regionPoint)
    {
        // Both Left and Top must lie strictly between -131071 and 131071.
        var constraint = 131071;
        return regionPoint.Left > -constraint && regionPoint.Left < constraint &&
               regionPoint.Top > -constraint && regionPoint.Top < constraint;
    }

    /// <summary>
    /// Enumerate all region files in the specified folder
    /// </summary>
    /// <param name="ctsToken"></param>
    /// <param name="progressHandler"></param>
    /// <returns></returns>
    public IEnumerable<RegionPoint> EnumRegions(CancellationToken ctsToken,
        IProgressHandler? progressHandler = null)
    {
        return EnumRegions(Path, FileExtension, ctsToken, progressHandler);
    }
    
    /// <summary>
    /// Enumerates all region files in the folder with metadata
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Tuple<RegionPoint, RegionMetadata>> EnumRegionsWithMetadata()
    {
        return EnumRegionsWithMetadata(Path, FileExtension);
    }
    
    /// <summary>
    /// Get standard region file name from the given region location
    /// </summary>
    /// <param name="regionLocation"></param>
    /// <returns></returns>
    public string GetRegionFileName(RegionPoint regionLocation)
    {
        // Returns the full path inside Path, not just the file name.
        return System.IO.Path.Combine(Path, GetRegionFileName(regionLocation, FileExtension));
    }

    /// <summary>
    /// Check if the specified region exists in the folder
    /// </summary>
    /// <param name="regionLocation"></param>
    /// <returns></returns>
    public bool HasRegion(RegionPoint regionLocation)
    {
        // Only the file's existence is checked. Its header is not read.
        return File.Exists(GetRegionFileName(regionLocation));
    }
}
