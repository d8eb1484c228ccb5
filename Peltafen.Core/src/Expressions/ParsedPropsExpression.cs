/*
 * Holds property key/value pairs in their given order, printed as "k:v" items joined by commas.
 * ResolvedProperties stays null until something assigns it from outside.
 */
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Core.Expressions;

public class ParsedPropsExpression : ParsedExpression
{
	public ParsedPropsExpression(IReadOnlyList<KeyValuePair<string, string>> properties)
	{
		Properties = properties;
	}

	public IReadOnlyList<KeyValuePair<string, string>> Properties { get; }

	public override string ToString()
	{
		return $"{string.Join(',', Properties.Select(x => x.Key + ":" + x.Value))}";
	}
	
	public IReadOnlyList<KeyValuePair<BlockProperty, string>> ResolvedProperties { get; set; } = null!;
}
