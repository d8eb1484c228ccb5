/*
 * Declares no members; it only fixes the tiles held by IHaveTiles to ITileOwner of TTile.
 */
using Peltafen.Core.Tiles;

namespace Peltafen.Misc;

public interface ITileManager<TTile> : IHaveTiles<ITileOwner<TTile>> where TTile : class
{
}
