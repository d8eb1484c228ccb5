namespace Peltafen.Core.Resolver;

public partial class NameMatcher
{
    /// <summary>
    /// Matches a search pattern (with * and ?) against a name; a pattern without a namespace
    /// matches the name without its namespace.
    /// </summary>
    public static bool IsSearchPatternMatchName(ReadOnlySpan<char> searchPattern, ReadOnlySpan<char> name)
    {
        // An empty pattern matches nothing, not even an empty name.
        if (searchPattern.IsEmpty)
            return false;

        // A pattern such as "stone" is compared only with the part after the first ':' of
        // "ns:stone". A name without ':' stays whole, because IndexOf returns -1.
        if (searchPattern.IndexOf(':') < 0)
            name = name[(name.IndexOf(':') + 1)..];

        return IsPatternMatch(searchPattern, name);
    }
}
