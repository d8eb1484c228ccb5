/*
 * Loads the world's players once and keeps them by id and by the region where each one was
 * located. RefreshAsync does the loading under an async lock and reports IsLoading and
 * LoadingProgress while it runs. Each added player is sent on PlayerAdded right away, and in
 * two-second batches on PlayersAdded. Lookups read the dictionaries directly and never start a
 * load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nito.AsyncEx;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;
using ReactiveUI.SourceGenerators;
using Serilog;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Level.Registry
{
    public partial class PlayerRegistry : ReactiveObject, IPlayerRegistry, IDisposable
    {
        protected readonly ILogger Logger;
        private readonly Signal<IPlayer> _playerAdded = new();
        private readonly Signal<IList<IPlayer>> _playersAdded = new();
        private readonly ConcurrentDictionary<string, IPlayer> _players = new();
        private bool _isLoaded;
        /// <summary>
        /// Each region maps to the players in it, held as dictionary keys. Only the keys are read;
        /// the bool values are always false.
        /// </summary>
        private readonly ConcurrentDictionary<RegionPoint, ConcurrentDictionary<IPlayer, bool>> _playersByRegion = new();
        private readonly AsyncLock _refreshLock = new();
        private readonly MultipleDisposable _disposables = new();

        public PlayerRegistry(IWorld world, ILogger logger)
        {
            World = world;
            Logger = logger.ForContext("SourceContext", "PlayerRegistry");
            PlayerAdded = _playerAdded.AsObservable();
            PlayersAdded = _playersAdded.AsObservable();

            PlayerAdded
                .SubscribePrimitives(_ => this.RaisePropertyChanged(nameof(PlayerCount)))
                .DisposeWith(_disposables);

            // Additions are gathered in two-second windows and empty windows are dropped, so
            // PlayersAdded fires only when at least one player arrived.
            PlayerAdded
                .Buffer(TimeSpan.FromSeconds(2))
                .Where(i => i.Count > 0)
                .SubscribePrimitives(i => _playersAdded.OnNext(i))
                .DisposeWith(_disposables);
        }

        public IWorld World { get; }

        [Reactive]
        public partial bool IsLoading { get; private set; }

        public async Task EnsureLoadedAsync()
        {
            if (_isLoaded == false)
                await RefreshAsync().ConfigureAwait(false);
        }

        [Reactive]
        public partial int LoadingProgress { get; private set; }

        public IObservable<IPlayer> PlayerAdded { get; }

        public IObservable<IList<IPlayer>> PlayersAdded { get; }

        public int PlayerCount => _players.Count;

        public IPlayer? GetPlayer(string playerId)
        {
            if (_players.TryGetValue(playerId, out var player))
                return player;

            return null;
        }

        public IEnumerable<IPlayer> GetPlayers()
        {
            return _players.Values;
        }

        public IEnumerable<IPlayer> GetPlayers(RegionRect regionRect)
        {
            // A region is included when the rectangle contains its region point. Players with no
            // location were never placed in a region, so they never appear here.
            return _playersByRegion.Keys
                .Where(regionRect.Contains)
                .SelectMany(region => _playersByRegion.TryGetValue(region, out var regionPlayers)
                    ? regionPlayers.Keys
                    : Enumerable.Empty<IPlayer>());
        }

        public async Task RefreshAsync()
        {
            // Quick check outside lock
            if (_isLoaded) return;

            // Only one refresh runs at a time. A caller that waited here finds _isLoaded set and
            // returns without loading again.
            using (await _refreshLock.LockAsync().ConfigureAwait(false))
            {
                // Double-check inside lock
                if (_isLoaded) return;

                IsLoading = true;
                try
                {
                    LoadingProgress = 0;

                    var ids = await World.EnumPlayerIdsAsync().ConfigureAwait(false);
                    var processed = 0;

                    foreach (var id in ids)
                    {
                        // Progress is computed before the current id is counted, so with 4 ids it
                        // reads 0, 25, 50 and 75 and never shows 100 before it is reset. An empty
                        // list skips the loop, so there is no division by zero.
                        LoadingProgress = (int)((double)processed / ids.Count * 100);
                        processed++;

                        if (_players.ContainsKey(id))
                            continue;

                        var player = await InternalGetPlayer(id).ConfigureAwait(false);
                        if (player == null)
                            continue;

                        // Only a player that TryAdd actually inserted is placed in a region and
                        // announced.
                        if (_players.TryAdd(id, player))
                        {
                            if (player.Location.HasValue)
                            {
                                // The region comes from the location at load time, and nothing
                                // here changes it afterwards.
                                var regionPoint = player.Location.Value.ToBlockPoint().ToRegionPoint(World.WorldMetrics);
                                
                                var region = _playersByRegion.GetOrAdd(regionPoint,
                                    a => new());
                                region.TryAdd(player, false);
                            }
                            _playerAdded.OnNext(player);
                        }
                    }
                    // This is set only when the loop finishes. If listing the ids throws, it stays
                    // false so a later call tries again, and the finally block still clears
                    // IsLoading.
                    _isLoaded = true;
                }
                finally
                {
                    IsLoading = false;
                    LoadingProgress = 0;
                }
            }
        }

        private async Task<IPlayer?> InternalGetPlayer(string id)
        {
            try
            {
                return await World.GetPlayer(id).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // A failure for one player is logged and turned into null, so that player is
                // skipped and the load carries on.
                Logger.Error(e, "Error loading player " + id);
                return null;
            }
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With false, nothing is released. With true, the two signals and the constructor's
        /// subscriptions are disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _playerAdded.Dispose();
            _playersAdded.Dispose();
            _disposables.Dispose();
        }
    }
}
