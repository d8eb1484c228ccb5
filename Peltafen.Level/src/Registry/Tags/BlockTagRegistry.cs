/*
 * Stores block tags keyed by name and serves lookups by name or a flat listing of all tags.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions.Tags;

namespace Peltafen.Level.Registry.Tags;
public class BlockTagRegistry : IBlockTagRegistry
{
    private readonly Dictionary<StringSegment, IReadOnlyCollection<IBlockTag>> _tags;

    public BlockTagRegistry(Dictionary<StringSegment, IReadOnlyCollection<IBlockTag>> tags)
    {
        _tags = tags;
    }

    public BlockTagRegistry(IReadOnlyCollection<IBlockTag> tags)
        : this(tags.Select(t => t.Name).Distinct().ToDictionary(
            n => new StringSegment(n),
            n => (IReadOnlyCollection<IBlockTag>)tags.Where(t => t.Name == n).ToArray())
        )
    {
    }

    public bool HasTag(string tagName)
    {
        return _tags.ContainsKey(tagName);
    }

    public IEnumerable<IBlockTag> GetTags()
    {
        return _tags.SelectMany(tag => tag.Value);
    }

    public IReadOnlyCollection<IBlockTag>? GetTags(StringSegment tagName)
    {
        // An unknown name yields null rather than an empty collection.
        if (!_tags.TryGetValue(tagName, out var tags))
            return null;

        return tags;
    }
}
