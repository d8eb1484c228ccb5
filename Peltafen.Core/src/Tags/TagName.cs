/*
 * Compares by reference only, so two TagName objects holding the same Name string are not equal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Peltafen.Core.Tags;

public class TagName : IEquatable<TagName>
{
    public required string Name { get; init; }
    
    public bool Equals(TagName? other)
    {
        return ReferenceEquals(this, other);
    }

    public List<ITag> Tags { get; } = new();
}
