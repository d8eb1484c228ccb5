using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Abstractions.Tags;

public interface IBlockTagAssociations
{
    /// <summary>
    /// Gets a list of tags that are associated with a block
    /// </summary>
    IReadOnlyList<IBlockTag> GetTags(IBlock block);
    
    /// <summary>
    /// Ensures that the tags and their block paths are generated
    /// </summary>
    Task EnsureGenerated(ReadOnlyMemory<IBlock> blocks);
}
