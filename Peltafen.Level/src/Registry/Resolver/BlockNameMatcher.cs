/*
 * Matches block names against search patterns, where '*' stands for any run of characters and '?'
 * for exactly one, and turns such patterns into anchored regular expressions. Patterns with no '?'
 * and at most one '*' are matched with cheap span comparisons; other patterns fall back to the
 * framework's file-name wildcard matcher.
 */
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.Resolver;

namespace Peltafen.Level.Registry.Resolver;
public partial class BlockNameMatcher : IBlockNameMatcher
{
    public bool IsMatch(ReadOnlySpan<char> searchPattern, IBlock block)
        => IsSearchPatternMatchBlockName(searchPattern, block.Name);

    /// <summary>
    /// Regex.Escape turns '*' and '?' into escaped forms, and those are then rewritten, so "oak?"
    /// becomes "^oak.$".
    /// </summary>
    public static string BlockNameSearchPatternToRegex(string pattern)
        => "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";

    private static bool IsPatternMatch(ReadOnlySpan<char> pattern, ReadOnlySpan<char> name)
    {
        if (pattern.Length == 1 && pattern[0] == '*') return true;
        // A trailing '?' consumes exactly one name character, so both spans drop their last
        // character before the rest is compared.
        if (pattern[^1] is '?')
        {
            pattern = pattern[..^1];
            name = name[..^1];
        }
        var asteriskCount = 0;
        var asteriskPos = -1;
        var questionMarkCount = 0;
        for (var i = 0; i < pattern.Length; i++)
            if (pattern[i] == '*')
            {
                asteriskCount++;
                asteriskPos = i;
            }
            else if (pattern[i] == '?')
            {
                questionMarkCount++;
            }

        if (questionMarkCount == 0)
        {
            if (asteriskCount == 0)
                return name.Equals(pattern, StringComparison.Ordinal);
            if (asteriskCount == 1 && pattern[0] == '*') return name.EndsWith(pattern[1..], StringComparison.Ordinal);
            if (asteriskCount == 1 && pattern[^1] == '*') return name.StartsWith(pattern[..^1], StringComparison.Ordinal);
            // For "a*b" the name must start with "a" and end with "b".
            if (asteriskCount == 1)
                return name.StartsWith(pattern[..asteriskPos], StringComparison.Ordinal) &&
                       name.EndsWith(pattern[(asteriskPos + 1)..], StringComparison.Ordinal);
        }

        // Passing false for ignoreCase makes this comparison case-sensitive.
        return FileSystemName.MatchesSimpleExpression(pattern, name, false);
    }
}
