using System;
using System.IO.Enumeration;

namespace Peltafen.Core.Resolver
{
    public partial class NameMatcher : INameMatcher
    {
        /// <summary>
        /// Instance entry point for INameMatcher. It carries the same namespace rule as the static
        /// method.
        /// </summary>
        public bool IsMatch(ReadOnlySpan<char> searchPattern, ReadOnlySpan<char> name)
        {
            return IsSearchPatternMatchName(searchPattern, name);
        }

        /// <summary>
        /// All comparisons ignore case. Patterns without '?' that have one '*', or the form "*x*",
        /// use direct span checks. Everything else goes to FileSystemName.
        /// </summary>
        static bool IsPatternMatch(ReadOnlySpan<char> pattern, ReadOnlySpan<char> name)
        {
            // Callers must pass a non-empty pattern, because the check below reads its last
            // character.
            if (pattern.Length == 1 && pattern[0] == '*')
                return true; // Always matches

            if (pattern[pattern.Length - 1] == '?')
            {
                pattern = pattern.Slice(0, pattern.Length - 1);
                name = name.Slice(0, name.Length - 1);
            }

            int starCount = 0;
            int singleStarIndex = -1;
            int questionCount = 0;

            var patternDetectionSpan = pattern;
            int charsChecked = 0;
            int index;
            // First, find any '*' or '?'
            while ((index = patternDetectionSpan.IndexOfAny('*', '?')) >= 0)
            {
                if (patternDetectionSpan[index] == '*')
                {
                    starCount++;
                    if (starCount == 1)
                        singleStarIndex = index + charsChecked;
                }
                else
                {
                    questionCount++;
                }

                // Move past this wildcard
                patternDetectionSpan = patternDetectionSpan.Slice(index + 1);
                charsChecked += index + 1;
            }

            // get questionCount too and singleStarIndex, if any
            starCount = 0;
            questionCount = 0;
            // This pass sets the counts used below. singleStarIndex ends at the last '*', which
            // only matters when there is exactly one.
            for (var i = 0; i < pattern.Length; i++)
            {
                var c = pattern[i];

                switch (c)
                {
                    case '*':
                        starCount++;
                        singleStarIndex = i;
                        break;
                    case '?':
                        questionCount++;
                        break;
                    default:
                        continue;
                }
            }

            // With no '?', the shapes below avoid the general matcher. Without any '*', the
            // pattern must equal the name exactly.
            if (questionCount == 0)
            {
                if (starCount == 0)
                    return name.Equals(pattern, StringComparison.OrdinalIgnoreCase);

                // Check if pattern starts with asterisk.
                if (starCount == 1 && pattern[0] == '*')
                    return name.EndsWith(pattern.Slice(1), StringComparison.OrdinalIgnoreCase);

                // Check if the pattern ends with an asterisk.
                if (starCount == 1 && pattern[pattern.Length - 1] == '*')
                    return name.StartsWith(pattern.Slice(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase);

                // One '*' in the middle checks the prefix and suffix separately, so "a*z" matches
                // "abz".
                if (starCount == 1)
                    return name.StartsWith(pattern.Slice(0, singleStarIndex), StringComparison.OrdinalIgnoreCase) &&
                           name.EndsWith(pattern.Slice(singleStarIndex + 1), StringComparison.OrdinalIgnoreCase);

                // Check if the pattern looks like *<stuff>*
                if (starCount == 2 && pattern[0] == '*' && pattern[pattern.Length - 1] == '*')
                    return name.Contains(pattern.Slice(1, pattern.Length-2), StringComparison.OrdinalIgnoreCase);
            }

            // Handles '?' and patterns with several '*'. The true argument requests
            // case-insensitive matching.
            return FileSystemName.MatchesSimpleExpression(pattern, name, true);
        }
    }

    /// <summary>
    /// No-allocation SplitEnumerator utilizing extension method.
    /// </summary>
    public static class SpanSplitExtensions
    {
        /// <summary>
        /// Splits ReadOnlySpans without allocating
        /// </summary>
        public static SpanSplitEnumerator<T> Split<T>(this ReadOnlySpan<T> data, T delimiter) where T : IEquatable<T>
        {
            // Iterate with foreach. Segments are slices of data, so nothing is copied.
            return new SpanSplitEnumerator<T>(data, delimiter);
        }

        /// <summary>
        /// Allows either ("string").AsSpan().Split(' ') style call, or
        /// System.MemoryExtensions.Split(("string").AsSpan(), ' ') style call, depending
        /// how extension was imported.
        /// </summary>
        public ref struct SpanSplitEnumerator<T> where T : IEquatable<T>
        {
            /// <summary>
            /// Holds the unconsumed remainder, which shrinks with each MoveNext.
            /// </summary>
            private ReadOnlySpan<T> _data;
            private readonly T _delimiter;

            /// <summary>
            /// Returns this
            /// </summary>
            public SpanSplitEnumerator<T> GetEnumerator() => this;

            /// <summary>
            /// Constructs SpanSplitEnuemrable, initializes Current & internal _data, _delimiter fields
            /// </summary>
            public SpanSplitEnumerator(ReadOnlySpan<T> data, T delimiter)
            {
                _data = data;
                _delimiter = delimiter;
                Current = default;
            }

            /// <summary>
            /// Gets current segment
            /// </summary>
            public ReadOnlySpan<T> Current { get; private set; }

            /// <summary>
            /// Gets next value into Current, returns false if empty
            /// </summary>
            public bool MoveNext()
            {
                var span = _data;
                if (span.Length == 0) // Reach the end of the range
                    return false;

                var index = span.IndexOf(_delimiter);
                if (index == -1) // The last segment
                {
                    // Clearing the remainder makes the next call return false.
                    _data = ReadOnlySpan<T>.Empty;
                    Current = span;
                    return true;
                }

                // Empty segments from leading or adjacent delimiters are skipped by recursion, so
                // "a,,b" yields "a" then "b". Each consecutive delimiter adds one recursion level.
                Current = span.Slice(0, index); // The current segment
                _data = span.Slice(index + 1);  // The remaining segments

                // Skip empty segments (recurse)
                return Current.Length != 0 || MoveNext();
            }
        }
    }


}
