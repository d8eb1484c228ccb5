/*
 * Name operand that splits its pattern into namespace and name parts. A blank namespace part is
 * replaced by defaultNamespace, and each part gets its own PatternMatcher.
 */
using Peltafen.Common;

namespace Peltafen.Core.Expressions;

public class ParsedNameExpression : ParsedExpression
{
    private readonly PatternMatcher _namespaceMatcher;
    private readonly PatternMatcher _nameMatcher;

    public ParsedNameExpression(string pattern, string defaultNamespace)
    {
        Pattern=pattern;
        NamespaceParser.GetNameAndNamespace(pattern, out string namespaceName, out string name);
        if (string.IsNullOrWhiteSpace(namespaceName))
        {
            namespaceName=defaultNamespace;
        }
        _namespaceMatcher=new PatternMatcher(namespaceName.AsMemory());
        _nameMatcher=new PatternMatcher(name.AsMemory());
    }

    public bool IsMatch(ReadOnlySpan<char> namespaceName, ReadOnlySpan<char> name)
    {
        // Both parts must match, and the name is tested first.
        return _nameMatcher.IsMatch(name)&&_namespaceMatcher.IsMatch(namespaceName);
    }

    public string Pattern { get; }

    /// <summary>
    /// Returns the pattern as written, so equality ignores which default namespace was applied.
    /// </summary>
    public override string ToString()
    {
        return Pattern;
    }
}
