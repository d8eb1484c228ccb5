/*
 * Indexes tag definitions by name. Every distinct name gets one shared TagName, and each
 * definition becomes a Tag. The tags are ordered by TagSorter, and each tag is then attached to
 * its TagName's list in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peltafen.Core.Tags
{
    public class TagRegistry : ITagRegistry
    {
        private readonly Dictionary<string, TagName> _tagNamesByName = null!;
        private readonly List<ITag> _tags = null!;
        private readonly List<TagName> _tagNames;

        public TagRegistry(
            IReadOnlyCollection<TagDefinition> tagDefinitions,
            string defaultNamespace)
        {
            // Distinct means several definitions with the same name share one TagName; names are
            // compared ordinally.
            _tagNamesByName = tagDefinitions
                .Select(t => t.Name)
                .Distinct()
                .ToDictionary(n => n, n => new TagName { Name = n }, StringComparer.Ordinal);

            _tagNames = _tagNamesByName.Values.ToList();

            // One Tag per definition, so a duplicated name yields several tags.
            _tags = TagSorter.SortByDependency(
                tagDefinitions
                .Select(t => new Tag(_tagNamesByName[t.Name], t.Selector, defaultNamespace))
                .ToList<ITag>());

            foreach (var tag in _tags)
                tag.Name.Tags.Add(tag);

        }

        public TagName GetTagName(string tagName)
        {
            // An unknown name gives the default value rather than throwing.
            return _tagNamesByName.GetValueOrDefault(tagName);
        }

        public IReadOnlyList<TagName> GetTagNames()
        {
            return _tagNames;
        }

        public IReadOnlyList<ITag> GetTags(TagName tagName)
        {
            // Reads the list stored on the TagName, which the constructor filled in dependency
            // order.
            return tagName.Tags;
        }

        public IReadOnlyList<ITag> GetTags()
        {
            return _tags;
        }
    }

}
