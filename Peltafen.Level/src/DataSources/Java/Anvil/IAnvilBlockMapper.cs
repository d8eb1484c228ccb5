/*
 * Maps a 16-bit Anvil block number to a block state.
 */
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.DataSources.Java.Anvil
{
    public interface IAnvilBlockMapper
    {
        IBlockState GetBlockState(ushort anvilBlock);
    }
}
