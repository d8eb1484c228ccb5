using System.IO.Enumeration;
using System.Text.RegularExpressions;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.Resolver;

namespace Peltafen.Level.Registry.Resolver;
public partial class BlockNameMatcher : IBlockNameMatcher
{
    public bool IsMatch(ReadOnlySpan<char> searchPattern, IBlock block)
        => IsSearchPatternMatchBlockName(searchPattern, block.Name);

    public static string BlockNameSearchPatternToRegex(string pattern)
        => "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";

    private static bool IsPatternMatch(ReadOnlySpan<char> pattern, ReadOnlySpan<char> name)
    {
        if (pattern.Length == 1 && pattern[0] == '*') return true;
        if (pattern[^1] is '?')
        {
            pattern = pattern[..^1];
            name = name[..^1];
        }
        var asterixCount = 0;
        var asterixPos = -1;
        var questionMarkCount = 0;
        for (var i = 0; i < pattern.Length; i++)
            if (pattern[i] == '*')
            {
                asterixCount++;
                asterixPos = i;
            }
            else if (pattern[i] == '?')
            {
                questionMarkCount++;
            }

        if (questionMarkCount == 0)
        {
            if (asterixCount == 0)
                return name.Equals(pattern, StringComparison.Ordinal);
            if (asterixCount == 1 && pattern[0] == '*') return name.EndsWith(pattern[1..], StringComparison.Ordinal);
            if (asterixCount == 1 && pattern[^1] == '*') return name.StartsWith(pattern[..^1], StringComparison.Ordinal);
            if (asterixCount == 1)
                return name.StartsWith(pattern[..asterixPos], StringComparison.Ordinal) &&
                       name.EndsWith(pattern[(asterixPos + 1)..], StringComparison.Ordinal);
        }

        return FileSystemName.MatchesSimpleExpression(pattern, name, false);
    }
}
