/*
 * Splits "namespace:name" at the first colon only. With no colon, or a leading colon, the
 * namespace is empty: "stone" and ":stone" both give "" and "stone", while "a:b:c" gives "a" and
 * "b:c".
 */
using System.Diagnostics.CodeAnalysis;

namespace Peltafen.Level;

public static class NamespaceParser
{
    public static string GetNamespace(string nameWithNamespace)
    {
        int delIndex = nameWithNamespace.IndexOf(":", StringComparison.Ordinal);
        return delIndex <= 0 ? string.Empty : nameWithNamespace[..delIndex];
    }

    public static string GetName(string nameWithNamespace)
    {
        int delIndex = nameWithNamespace.IndexOf(":", StringComparison.Ordinal);
        return nameWithNamespace[(delIndex + 1)..];
    }

    public static void GetNameAndNamespace(string nameWithNamespace, out string? @namespace, out string name)
    {
        int delIndex = nameWithNamespace.IndexOf(":", StringComparison.Ordinal);
        @namespace = delIndex > 0 ? nameWithNamespace[..delIndex] : string.Empty;
        name = nameWithNamespace[(delIndex + 1)..];
    }

    [return: NotNullIfNotNull(nameof(name))]
    public static string? WithDefaultNamespace(string? name, string? defaultNamespace)
    {
        if (name == null)
        {
            return null;
        }

        GetNameAndNamespace(name, out var ns, out string n);
        // Only an empty namespace is replaced, so "stone" with default "minecraft" gives
        // "minecraft:stone". A null default gives ":stone", because interpolation writes null as
        // empty.
        if (ns == string.Empty)
        {
            ns = defaultNamespace;
        }

        return $"{ns}:{n}";
    }
}
