/*
 * Resolves tag names from strings and lists tag names and tags, either all or for one name.
 */
namespace Peltafen.Core.Tags;

public interface ITagRegistry
{
    TagName GetTagName(string tagName);
    IReadOnlyList<TagName> GetTagNames();
    IReadOnlyList<ITag> GetTags();
    IReadOnlyList<ITag> GetTags(TagName tagName);
}
