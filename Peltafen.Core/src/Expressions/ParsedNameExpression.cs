/*
 * Matches a namespace and a name against wildcard patterns split from one pattern string. When the
 * pattern's namespace part is empty or whitespace, the default namespace is used instead. The
 * printed text, and so equality, is the raw pattern and not the resolved namespace.
 */
using Peltafen.Level;

namespace Peltafen.Core.Expressions;

public class ParsedNameExpression : ParsedExpression
{
	private readonly PatternMatcher _namespaceMatcher;
	private readonly PatternMatcher _nameMatcher;

	public ParsedNameExpression(string pattern, string defaultNamespace)
	{
		Pattern = pattern;
		
		NamespaceParser.GetNameAndNamespace(pattern, out var nameSpace, out var name);

		if (string.IsNullOrWhiteSpace(nameSpace))
		{
			nameSpace = defaultNamespace;
		}
		
		_namespaceMatcher = new PatternMatcher(nameSpace.AsMemory());
		_nameMatcher = new PatternMatcher(name.AsMemory());
	}

	public bool IsMatch(ReadOnlySpan<char> nameSpace, ReadOnlySpan<char> name)
	{
		// The name is checked first, and && skips the namespace check when the name fails.
		return _nameMatcher.IsMatch(name) &&
		       _namespaceMatcher.IsMatch(nameSpace);
	}

	public string Pattern { get; }

	public override string ToString()
	{
		return Pattern;
	}
}
