/*
 * Two-way lookup between tags and items, with an async batch step and a three-valued HasItem
 * check.
 */
namespace Peltafen.Core.Tags;

public interface ITagAssociations<T>
{
    IReadOnlyList<TagAssociation> GetTags(T item);
    IReadOnlyList<T> GetItems(ITag tag);
    Task EnsureGenerated(ReadOnlyMemory<T> items);
    BlockMatchResult HasItem(ITag tag, T item);
}
