/*
 * Block tag registry: lookup by name segment, listing all tags, or checking a name.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Primitives;

namespace Peltafen.Level.Abstractions.Tags;

public interface IBlockTagRegistry
{
    IReadOnlyCollection<IBlockTag> GetTags(StringSegment tagName);
    IEnumerable<IBlockTag> GetTags();
    bool HasTag(string tagName);
}
