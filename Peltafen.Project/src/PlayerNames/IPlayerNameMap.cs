/*
 * Resolves a player ID to a name within a given world.
 */
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Project.PlayerNames;

public interface IPlayerNameMap
{
    string GetPlayerName(IWorld world, string playerId);
}
