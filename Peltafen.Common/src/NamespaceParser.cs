/*
 * Splits "namespace:name" strings at the first colon. No colon, or a leading colon, gives an empty
 * namespace.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peltafen.Common;
/// <summary>
/// Parses strings in the form of {namespace}:{name} as defined https://minecraft.fandom.com/wiki/Resource_location#Namespaced_IDs
/// </summary>
public static class NamespaceParser
{
	public static string GetNamespace(string str)
	{
		var i = str.IndexOf(':', StringComparison.Ordinal);
		if (i <= 0)
			return string.Empty;
		return str[..i];
	}

	public static string GetName(string str)
	{
		var i = str.IndexOf(':', StringComparison.Ordinal);
		// With no colon, i is -1, so the whole string is returned; "a:b:c" gives "b:c".
		return str[(i + 1)..];
	}

	public static void GetNameAndNamespace(string str, out string ns, out string name)
	{
		var i = str.IndexOf(':', StringComparison.Ordinal);
		ns = i > 0 ? str[..i] : string.Empty;
		name = str[(i + 1)..];
	}

	[return: NotNullIfNotNull("name")]
	public static string? WithDefaultNamespace(string? name, string defaultNamespace)
	{
		if (name == null)
			return null;
		GetNameAndNamespace(name, out var ns, out var n);
		// Both "stone" and ":stone" with default "x" become "x:stone".
		if (ns == string.Empty)
			ns = defaultNamespace;
		return ns + ":" + n;
	}
}
