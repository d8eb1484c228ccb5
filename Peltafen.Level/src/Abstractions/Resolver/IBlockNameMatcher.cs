/*
 * Decides whether a block matches a search pattern given as characters.
 */
using System;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Abstractions.Resolver
{
    public interface IBlockNameMatcher
    {
        bool IsMatch(ReadOnlySpan<char> searchPattern, IBlock block);
    }
}
