/*
 * Decides whether a string matches a wildcard pattern, where '*' stands for any run of characters
 * and '?' for a single character. The constructor sorts the pattern once into a PatternKind and
 * trims it to the part that still needs comparing. IsMatch can then use plain span checks (prefix,
 * suffix, substring or exact equality), handling '?' with character loops. Shapes these checks
 * can't express fall back to a compiled regular expression. All matching is case-sensitive.
 */
using System.Text.RegularExpressions;

namespace Peltafen.Core.Expressions;

public class PatternMatcher
{
	private readonly ReadOnlyMemory<char> _pattern;
	private readonly bool _hasQuestionMarks;
	private readonly PatternKind _patternKind;
	private readonly int _asteriskPosition;
	private readonly Regex _regex;

	public PatternKind PatternKind => _patternKind;

	public PatternMatcher(ReadOnlyMemory<char> pattern)
	{
		// An empty pattern keeps _pattern empty, builds no regex and matches only empty values.
		if (pattern.Length < 1)
		{
			_patternKind = PatternKind.Empty;
			return;
		}

		_pattern = pattern;
		_hasQuestionMarks = _pattern.Span.IndexOf('?') >= 0;
		// A lone '*' or '?' becomes Any with an emptied pattern, so it matches every value,
		// including empty ones.
		var matchAny = _pattern.Length == 1 && _pattern.Span[0] is '*' or '?';
		if (matchAny)
		{
			_pattern = _pattern.Slice(0, 0);
			_patternKind = PatternKind.Any;
		}
		else
		{
			// Requiring a length above 2 keeps "**" out of this branch. For "*ab*" the middle "ab"
			// becomes a Contains search. Any '?' sends the pattern to the regex, because Contains
			// compares literally.
			if (_pattern.Length > 2 && _pattern.Span[0] == '*' && _pattern.Span[^1] == '*')
			{
				_pattern = _pattern[1..^1];
				_patternKind = PatternKind.Contains;
				if (_hasQuestionMarks)
				{
					_patternKind = PatternKind.Regex;
				}
			}
			else if (_pattern.Span[0] == '*')
			{
				_pattern = _pattern[1..];
				_patternKind = PatternKind.EndsWith;
			}
			else if (_pattern.Span[^1] == '*')
			{
				_pattern = _pattern[..^1];
				_patternKind = PatternKind.StartsWith;
			}
			else
			{
				// Only patterns without a leading or trailing '*' reach here. No '*' gives Exact.
				// One interior '*', as in "a*b", gives StartsAndEndsWith. Two or more, as in
				// "a*b*c", need the regex.
				_asteriskPosition = _pattern.Span.IndexOf('*');
				if (_asteriskPosition != _pattern.Span.LastIndexOf('*'))
				{
					_patternKind = PatternKind.Regex;
				}
				else
				{
					_patternKind = _asteriskPosition < 0 ? PatternKind.Exact : PatternKind.StartsAndEndsWith;
				}
			}
		}

		// This catches a '*' still left after trimming. For example, "*a*b" trims to "a*b" as
		// EndsWith, and "**" trims to "*"; both fall back to the regex.
		if (_patternKind != PatternKind.StartsAndEndsWith && _pattern.Length > 0 && _pattern.Span.IndexOf('*') >= 0)
		{
			_patternKind = PatternKind.Regex;
		}

		if (_patternKind == PatternKind.Regex)
		{
			// The regex is built from the untrimmed pattern, so leading and trailing asterisks
			// count. Escaping makes every character literal, then '*' becomes ".*" and '?' becomes
			// ".". The anchors force a match of the whole value.
			var escapedPattern = Regex.Escape(pattern.ToString());
			var transformedPattern = escapedPattern.Replace("\\*", ".*").Replace("\\?", ".");
			_regex = new Regex($"^{transformedPattern}$", RegexOptions.Compiled);
		}
	}

	public bool IsMatch(ReadOnlySpan<char> value)
	{
		var pattern = _pattern.Span;
		switch (_patternKind)
		{
			case PatternKind.Any:
				return true;
			case PatternKind.Empty:
				return value.IsEmpty;
			case PatternKind.Exact:
				return _hasQuestionMarks ? SequenceEqualUsingQuestionMarks(value, pattern) : value.SequenceEqual(pattern);
			case PatternKind.StartsWith:
				return _hasQuestionMarks ? StartsWithUsingQuestionMarks(value, pattern) : value.StartsWith(pattern);
			case PatternKind.EndsWith:
				return _hasQuestionMarks ? EndsWithUsingQuestionMarks(value, pattern) : value.EndsWith(pattern);
			case PatternKind.Contains:
				return value.IndexOf(pattern) >= 0;
			case PatternKind.StartsAndEndsWith:
				// The length check stops prefix and suffix from overlapping. "ab*ba" needs at
				// least 4 characters, so "aba" fails even though it starts with "ab" and ends with
				// "ba".
				var prefix = pattern[.._asteriskPosition];
				var suffix = pattern[(_asteriskPosition + 1)..];
				if (value.Length < prefix.Length + suffix.Length)
				{
					return false;
				}
				return _hasQuestionMarks
					? (prefix.IsEmpty || StartsWithUsingQuestionMarks(value, prefix)) && (suffix.IsEmpty || EndsWithUsingQuestionMarks(value, suffix))
					: value.StartsWith(prefix) && value.EndsWith(suffix);
			default:
				return _regex.IsMatch(value);
		}
	}

	/// <summary>
	/// Compares the first pattern.Length characters, where a '?' in the pattern accepts any
	/// character. An empty pattern or a shorter value gives false.
	/// </summary>
	private bool StartsWithUsingQuestionMarks(ReadOnlySpan<char> value, ReadOnlySpan<char> pattern)
	{
		if (pattern.Length == 0)
		{
			return false;
		}
			
		if (value.Length < pattern.Length)
		{
			return false;
		}

		value = value.Slice(0, pattern.Length);

		for (var i = 0; i < pattern.Length; i++)
		{
			if (value[i] != pattern[i] && pattern[i] != '?')
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Works like the prefix check, but compares against the last pattern.Length characters of the
	/// value.
	/// </summary>
	private bool EndsWithUsingQuestionMarks(ReadOnlySpan<char> value, ReadOnlySpan<char> pattern)
	{
		if (pattern.Length == 0)
		{
			return false;
		}
		
		if (value.Length < pattern.Length)
		{
			return false;
		}

		value = value.Slice(value.Length - pattern.Length);

		for (var i = 0; i < pattern.Length; i++)
		{
			if (value[i] != pattern[i] && pattern[i] != '?')
			{
				return false;
			}
		}

		return true;
	}
	
	/// <summary>
	/// Lengths must be equal, so each '?' stands for exactly one character: "a?c" matches "abc" but
	/// not "ac".
	/// </summary>
	private bool SequenceEqualUsingQuestionMarks(ReadOnlySpan<char> value, ReadOnlySpan<char> pattern)
	{
		if (pattern.Length == 0)
		{
			return false;
		}
		
		if (value.Length != pattern.Length)
		{
			return false;
		}

		for (var i = 0; i < pattern.Length; i++)
		{
			if (value[i] != pattern[i] && pattern[i] != '?')
			{
				return false;
			}
		}

		return true;
	}
}
