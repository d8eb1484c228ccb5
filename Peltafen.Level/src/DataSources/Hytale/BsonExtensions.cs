/*
 * Walks a BsonValue along a dot-separated path and returns the value at its end, or null as soon
 * as any step cannot be followed. Each segment is a field name, optionally followed by one
 * bracketed array index.
 */
using MongoDB.Bson;

namespace Peltafen.Level.DataSources.Hytale;

public static class BsonExtensions
{
    public static BsonValue GetPath(this BsonValue root, string path)
    {
        var current = root;
        foreach (var key in path.Split('.'))
            if (current is BsonDocument doc)
            {
                var idxStart = key.IndexOf('[');
                if (idxStart >= 0)
                {
                    var field = key[..idxStart];
                    // Takes the text between '[' and the segment's last character, so "items[2]"
                    // yields field "items" and index text "2".
                    var idxText = key[(idxStart + 1)..^1];
                    if (!doc.TryGetValue(field, out current))
                    {
                        return null;
                    }
                    if (current is not BsonArray arr)
                    {
                        return null;
                    }
                    if (!int.TryParse(idxText, out var idx))
                    {
                        return null;
                    }
                    // An index outside the array, such as -1 or Count, gives null instead of
                    // throwing.
                    if (idx < 0 || idx >= arr.Count)
                    {
                        return null;
                    }
                    current = arr[idx];
                }
                else if (!doc.TryGetValue(key, out current))
                {
                    return null;
                }
            }
            else
            {
                // The path continues but the current value is not a document, for example an array
                // or a string, so the walk stops with null.
                return null;
            }

        return current;
    }
}
