/*
 * Tests a target string against a block; a flag, default true, controls tag-association use.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Abstractions.Resolver
{
    public interface IBlockResolver
    {
        bool IsTargetMatchBlock(string target, IBlock block, bool useBlockTagAssociations = true);
    }
}
