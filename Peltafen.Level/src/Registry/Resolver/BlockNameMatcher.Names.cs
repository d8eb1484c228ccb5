namespace Peltafen.Level.Registry.Resolver;

public partial class BlockNameMatcher
{
    /// <summary>
    /// Matches a search pattern (with * and ?) against a block name; a pattern without a namespace
    /// matches the name without its namespace.
    /// </summary>
    public static bool IsSearchPatternMatchBlockName(ReadOnlySpan<char> searchPattern, string blockName)
    {
        if (searchPattern.IsEmpty)
            return false;

        var name = blockName.AsSpan();
        // A pattern without ':' is matched against the part after the first ':', e.g. "stone"
        // against "minecraft:stone". A name with no ':' stays whole, since IndexOf gives -1.
        if (searchPattern.IndexOf(':') < 0)
            name = name[(name.IndexOf(':') + 1)..];

        return IsPatternMatch(searchPattern, name);
    }
}
