/*
 * Resolves a block key to an integer default block-state value.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Registry;

public interface IDefaultBlockStateResolver
{
    int GetDefaultBlockState(BlockKey blockKey);
}
