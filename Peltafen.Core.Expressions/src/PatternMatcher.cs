/*
 * Classifies a wildcard pattern, where '*' stands for any run and '?' for one character, by where
 * its asterisks sit. The constructor keeps the pattern trimmed of the asterisks that its kind
 * implies. Patterns the simple kinds cannot express become an anchored compiled Regex. The helper
 * methods compare spans, with a '?' in the pattern accepting any character.
 */
using System.Text.RegularExpressions;

namespace Peltafen.Core.Expressions;

public class PatternMatcher
{
    private readonly ReadOnlyMemory<char> _pattern;
    private readonly bool _hasQuestionMarks;
    private readonly PatternKind _patternKind;
    /// <summary>
    /// Index of the single inner '*', used by StartsAndEndsWith; for example, it is 2 for "ab*cd".
    /// </summary>
    private readonly int _asterixPosition;
    private readonly Regex? _regex;

    public PatternKind PatternKind => _patternKind;

    public PatternMatcher(ReadOnlyMemory<char> pattern)
    {
        // For an empty pattern the kind is Empty and _pattern stays default.
        if (pattern.Length<1)
        {
            _patternKind = PatternKind.Empty;
            return;
        }
        _pattern=pattern;
        _hasQuestionMarks = _pattern.Span.IndexOf('?')>=0;
        // A lone "*" or "?" becomes Any with an empty pattern.
        if (_pattern.Length==1&&(_pattern.Span[0]=='*'||_pattern.Span[0]=='?'))
        {
            _pattern=_pattern[..0];
            _patternKind=PatternKind.Any;
        }
        else
        {
            // The length must exceed 2, so "**" falls to EndsWith and then to Regex below. "*ab*"
            // keeps "ab", but a '?' anywhere turns Contains into Regex.
            if (_pattern.Length>2&&_pattern.Span[0]=='*'&&_pattern.Span[^1]=='*')
            {
                _pattern=_pattern[1..^1];
                _patternKind=PatternKind.Contains;
                if (_hasQuestionMarks)
                {
                    _patternKind=PatternKind.Regex;
                }
            }
            else if (_pattern.Span[0]=='*')
            {
                _pattern=_pattern[1..];
                _patternKind=PatternKind.EndsWith;
            }
            else if (_pattern.Span[^1]=='*')
            {
                _pattern=_pattern[..^1];
                _patternKind=PatternKind.StartsWith;
            }
            else
            {
                // With no '*' at either end, zero inner asterisks give Equals and one gives
                // StartsAndEndsWith. More than one, as in "a*b*c", gives Regex.
                _asterixPosition=_pattern.Span.IndexOf('*');
                var lastAsterixPosition=_pattern.Span.LastIndexOf('*');
                if (_asterixPosition!=lastAsterixPosition)
                {
                    _patternKind = PatternKind.Regex;
                }
                else
                {
                    _patternKind=_asterixPosition<0?PatternKind.Equals:PatternKind.StartsAndEndsWith;
                }
            }
        }

        // An asterisk left after trimming forces Regex; for example, "*a*b" leaves "a*b".
        if (_patternKind is not PatternKind.StartsAndEndsWith)
        {
            if (_pattern.Length > 0 && _pattern.Span.IndexOf('*') >= 0)
            {
                _patternKind = PatternKind.Regex;
            }
        }
        if (_patternKind is PatternKind.Regex)
        {
            // Built from the untrimmed pattern, where each escaped "\*" becomes ".*" and each "\?"
            // becomes "."; "a*b?" yields "^a.*b.$".
            _regex=new Regex("^"+Regex.Escape(pattern.ToString()).Replace("\\*", ".*").Replace("\\?",".")+"$",RegexOptions.Compiled);
        }
    }

    /// <summary>
    /// True when text begins with pattern. An empty pattern or a shorter text gives false.
    /// </summary>
    private bool StartsWithUsingQuestionMarks(ReadOnlySpan<char> text, ReadOnlySpan<char> pattern)
    {
        if (pattern.Length == 0)
        {
            return false;
        }
        if (text.Length < pattern.Length)
        {
            return false;
        }
        text=text[..pattern.Length];
        for (var i=0; i<pattern.Length; i++)
        {
            if (text[i]!=pattern[i]&&pattern[i]!='?')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Applies the same rule to the last pattern.Length characters of text.
    /// </summary>
    private bool EndsWithUsingQuestionMarks(ReadOnlySpan<char> text, ReadOnlySpan<char> pattern)
    {
        if (pattern.Length == 0)
        {
            return false;
        }
        if (text.Length < pattern.Length)
        {
            return false;
        }
        var patternLength = pattern.Length;
        text=text[^patternLength..];
        for (var i=0; i<pattern.Length; i++)
        {
            if (text[i]!=pattern[i]&&pattern[i]!='?')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Applies the same rule to the whole text, whose length must equal the pattern's.
    /// </summary>
    private bool SequenceEqualUsingQuestionMarks(ReadOnlySpan<char> text, ReadOnlySpan<char> pattern)
    {
        if (pattern.Length==0)
        {
            return false;
        }
        if (text.Length!=pattern.Length)
        {
            return false;
        }
        for (var i=0; i<pattern.Length; i++)
        {
            if (text[i]!=pattern[i]&&pattern[i]!='?')
            {
                return false;
            }
        }
        return true;
    }

}
