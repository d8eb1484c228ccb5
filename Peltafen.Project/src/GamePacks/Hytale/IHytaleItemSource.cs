/*
 * Supplies an item for a block state, with an asynchronous call that receives a batch of block
 * states.
 */
using System;
using System.Threading.Tasks;
using Peltafen.Project.GamePacks.Hytale.Model;

namespace Peltafen.Project.GamePacks.Hytale;

public interface IHytaleItemSource
{
    Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStates);
    Item GetItem(int blockState);
}
