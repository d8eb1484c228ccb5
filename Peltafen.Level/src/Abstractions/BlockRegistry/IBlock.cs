/*
 * Block contract: name, registry index, and the block states belonging to it along with their
 * count.
 */
namespace Peltafen.Level.Abstractions.BlockRegistry;

public interface IBlock : IHaveName
{
    ICollection<IBlockState> GetBlockStates();

    int Index { get; }

    int BlockStateCount { get; }
}
