/*
 * Follows a dotted path like "items[2].name" through a JsonElement, one property per segment plus
 * an optional array index.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Peltafen.Level.DataSources.Hytale;

public static class JsonExtensions
{
    public static JsonElement? GetPath(this JsonElement element, string path)
    {
        foreach (var name in path.Split('.'))
        {
            // An empty segment fails the match, so null is returned.
            var match = Regex.Match(name, @"(\w+)(\[(\d+)\])?");

            if (!match.Success)
            {
                return null;
            }

            var propertyName = match.Groups[1].Value;

            if (!element.TryGetProperty(propertyName, out element))
            {
                return null;
            }

            if (match.Groups[3].Success)
            {
                var index = int.Parse(match.Groups[3].Value);

                // An out-of-range index throws instead of returning null.
                element = element[index];
            }
        }

        return element;
    }
}
