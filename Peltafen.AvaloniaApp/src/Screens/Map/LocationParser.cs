/*
 * Turns typed coordinate text into a block position: an R or C prefix marks region or chunk
 * coordinates and yields that area's center block, otherwise the numbers are block coordinates.
 */
using System.Text.RegularExpressions;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Screens.Map;

public static class LocationParser
{
    public static bool Parse(string text, out BlockPoint result, WorldMetrics worldMetrics)
    {
        // Example: "c 3, -2" gives prefix c, x 3, z -2; the comma and spaces are optional and B
        // means block.
        var match = Regex.Match(text, @"^\s*([rcbRCB]?)\s*([+-]?\d+)\s*,?\s*([+-]?\d+)\s*$");
        if (!match.Success)
        {
            result = BlockPoint.Empty;
            return false;
        }

        var x = int.Parse(match.Groups[2].Value);
        var z = int.Parse(match.Groups[3].Value);

        var type = match.Groups[1].Value.ToUpperInvariant();
        result = type switch
        {
            "R" => new RegionPoint(x, z).ToBlockRect(worldMetrics).Center,
            "C" => new ChunkPoint(x, z).ToBlockRect(worldMetrics).Center,
            _ => new BlockPoint(x, z)
        };
        return true;
    }
}
