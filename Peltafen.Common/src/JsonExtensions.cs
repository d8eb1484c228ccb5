/*
 * Walks a dotted path such as "a.b[2]" through nested JSON objects and returns null when a
 * property is missing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Peltafen.Common;

public static class JsonExtensions
{
	public static JsonElement? SelectToken(this JsonElement elem, string properties)
	{
		//Partial implementation of Newtonsoft.Json's SelectToken

		//Each part is seperated by a "."

		foreach (var property in properties.Split('.'))
		{
			// The pattern is unanchored, so only the first name run and one index in each part
			// count.
			var match = Regex.Match(property, "([\\w:]+)(\\[(\\d+)\\])?");
			if (!match.Success)
				return null;

			var p = match.Groups[1].Value;
			if (!elem.TryGetProperty(p, out elem))
				return null;


			if (match.Groups[3].Success)
			{
				var i = int.Parse(match.Groups[3].Value);
				// The indexer throws for a non-array element or an index past the end instead of
				// returning null.
				elem = elem[i];
			}
		}

		return elem;
	}
}
