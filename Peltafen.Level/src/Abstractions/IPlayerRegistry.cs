/*
 * Disposable player registry: asynchronous refresh and load, loading state and progress, lookup by
 * id or by region rectangle, and streams that fire for single or batched additions.
 */
using Peltafen.Geometry;

namespace Peltafen.Level.Abstractions;

public interface IPlayerRegistry : IDisposable
{
    /// <summary>
    /// Fires when a new player is added.
    /// </summary>
    IObservable<IPlayer> PlayerAdded { get; }
    IObservable<IList<IPlayer>> PlayersAdded { get; }
    Task RefreshAsync();
    IEnumerable<IPlayer> GetPlayers();
    IEnumerable<IPlayer> GetPlayers(RegionRect regionRect);
    int PlayerCount { get; }
    int LoadingProgress { get; }
    IPlayer? GetPlayer(string playerId);

    bool IsLoading { get; }
    Task EnsureLoadedAsync();
}
