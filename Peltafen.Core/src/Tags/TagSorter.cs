/*
 * Orders tags so that every tag comes after the tags its selector expression references. A
 * dependency is any tag whose name matches a ParsedTagExpression node in the selector.
 * SortByDependency performs a depth-first post-order traversal over these edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peltafen.Core.Expressions;

namespace Peltafen.Core.Tags
{
    public static class TagSorter
    {
        /// <summary>
        /// Walks the list and moves any tag that references a later tag to the end, then rechecks
        /// the same index.
        /// </summary>
        public static List<ITag> SortByDependencyx(List<ITag> tags)
        {
            var result = new List<ITag>(tags);

            for (int i = 0; i < result.Count; i++)
            {
                var tag = result[i];

                var references = tag.SelectorExpression
                    .GetNodesOfType<ParsedTagExpression>()
                    .SelectMany(t => result.Where(x => x.Name.Name == t.Name))
                    .ToArray();

                if (references.Length == 0)
                    continue;

                if (references.Select(r => result.IndexOf(r)).Any(i2 => i2 > i))
                {
                    result.RemoveAt(i);
                    result.Add(tag);      // push to end
                    i--;                  // re-evaluate new item at this index
                }
            }

            return result;
        }

        public static List<ITag> SortByDependency(IReadOnlyList<ITag> tags)
        {
            var directDependencies = new Dictionary<ITag, List<ITag>>();

            foreach (var tag in tags)
            {
                var deps = tag.SelectorExpression
                    .GetNodesOfType<ParsedTagExpression>()
                    .SelectMany(t => tags.Where(x => x.Name.Name == t.Name))
                    .Distinct()
                    .ToList();

                directDependencies[tag] = deps;
            }

            var result = new List<ITag>();
            var visiting = new HashSet<ITag>();
            var visited = new HashSet<ITag>();

            // Tags with no dependency relation keep their input order.
            foreach (var tag in tags)
            {
                if (!visited.Contains(tag))
                    Visit(tag, directDependencies, visiting, visited, result);
            }

            return result;
        }

        private static void Visit(
            ITag tag,
            Dictionary<ITag, List<ITag>> directDependencies,
            HashSet<ITag> visiting,
            HashSet<ITag> visited,
            List<ITag> result)
        {
            if (visited.Contains(tag)) return;

            // A tag seen again while it is still on the current path means a cycle, for example A
            // referencing B and B referencing A, or A referencing itself.
            if (visiting.Contains(tag))
                throw new InvalidOperationException($"Circular tag dependency detected for {tag.Name.Name}");

            visiting.Add(tag);

            foreach (var dependency in directDependencies[tag])
                Visit(dependency, directDependencies, visiting, visited, result);

            visiting.Remove(tag);
            visited.Add(tag);
            // Added only after all its dependencies, so input [A, B] where A references B gives
            // [B, A].
            result.Add(tag);
        }
    }


}
