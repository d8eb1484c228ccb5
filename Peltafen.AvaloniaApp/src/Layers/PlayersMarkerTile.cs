/*
 * Keeps a map tile's markers in step with the players inside the tile's block area in the
 * workspace's dimension. The constructor works out that area, subscribes to player additions and
 * starts a first refresh. Each refresh runs under an async lock, gathers matching players and
 * posts the new marker set to the UI thread. Up to ten players get one marker each; more become
 * one aggregate marker at their average position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit.Utils;
using Caliburn.Micro;
using Nito.AsyncEx;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Peltafen.AvaloniaApp.Services;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Layers;

public class PlayersMarkerTile : MarkerTile
{
    public const int MaxMarkerCount = 10;

    private readonly AsyncLock _updateLock = new();
    private readonly MultipleDisposable _disposables = new();

    public PlayersMarkerTile(TileKey tileKey, int tileSize, WorkspaceDimension workspaceDimension,
        MarkerImageProvider markerImageProvider)
        : base(tileKey, tileSize)
    {
        WorkspaceDimension = workspaceDimension;
        MarkerImageProvider = markerImageProvider;
        BlockRect = TileKey.ToTilePoint().ToBlockRect(tileSize).ScaleBy(-TileKey.ZoomLevel);
        // Added players trigger a refresh only when at least one lies in this tile; the refresh
        // task is not awaited.
        WorkspaceDimension.WorkspaceLevel.World.Registry.PlayerRegistry.PlayersAdded
            .SubscribePrimitives(players => { if (players.Any(ContainsPlayer)) UpdateMarkersAsync(); })
            .DisposeWith(_disposables);
        UpdateMarkersAsync();
    }

    public BlockRect BlockRect { get; }
    public WorkspaceDimension WorkspaceDimension { get; }
    public MarkerImageProvider MarkerImageProvider { get; }

    private bool ContainsPlayer(IPlayer player)
    {
        // Players with no location or in another dimension never count toward this tile.
        if (!player.Location.HasValue || player.Dimension != WorkspaceDimension.WorldDimension.DimensionId)
            return false;

        // The casts truncate toward zero, while the sums below use Floor: X = -0.5 maps to block 0
        // here but adds -1 there.
        var blockPoint = new BlockPoint((int)player.Location.Value.X, (int)player.Location.Value.Z);
        if (!BlockRect.Contains(blockPoint))
            return false;

        return true;
    }

    /// <summary>
    /// Disposing ends the registry subscription, so later player additions no longer refresh this
    /// tile.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _disposables.Dispose();
        base.Dispose(disposing);
    }

    private async Task UpdateMarkersAsync()
    {
        WorkspaceDimension.WorkspaceLevel.World.Registry.PlayerRegistry.EnsureLoadedAsync();

        // The lock stops overlapping refreshes from interleaving, so each one builds its markers
        // from its own complete pass.
        using var _ = await _updateLock.LockAsync();
        var players = new List<IPlayer>();
        var count = 0;
        long sumX = 0;
        long sumZ = 0;
        // Players returned for the enclosing regions are checked again against the exact block
        // rectangle.
        foreach (var player in WorkspaceDimension.WorkspaceLevel.World.Registry.PlayerRegistry.GetPlayers(
                     BlockRect.ToRegionRect(WorkspaceDimension.WorkspaceLevel.World.WorldMetrics)))
        {
            if (!ContainsPlayer(player))
                continue;
            if (!player.Location.HasValue)
                continue;

            // The count and sums cover every matching player, but the list keeps only the first
            // ten.
            count++;
            sumX += (int)System.Math.Floor(player.Location.Value.X);
            sumZ += (int)System.Math.Floor(player.Location.Value.Z);
            if (count <= MaxMarkerCount)
            {
                players.Add(player);
            }
        }

        // With 10 players the tile shows ten markers; with 11, one aggregate marker. With none,
        // the markers are just cleared.
        if (count <= MaxMarkerCount)
        {
            var vms = players.Select(p =>
            {
                var vm = IoC.Get<PlayerLocationViewModel>();
                vm.World = WorkspaceDimension.WorkspaceLevel.World;
                vm.Player = p;
                return vm;
            }).ToList();

            Dispatcher.UIThread.Post(() =>
            {
                Markers.Clear();
                Markers.AddRange(vms);
            });
            return;
        }

        // Here the count is over ten, so there is no division by zero. Sums of 1100 and -550 over
        // 11 players give (100, -50).
        var averageLocation =
            new BlockPoint((int)(sumX / count), (int)(sumZ / count));
        var manyVM = IoC.Get<ManyMarkersViewModel>();
        manyVM.ContentLocation = averageLocation.ToPoint();
        manyVM.MarkerCount = count;
        // After ConfigureAwait(false) the code may run off the UI thread, which is why the marker
        // swap is posted to the dispatcher.
        var image = await MarkerImageProvider.GetImageAsync("player.png").ConfigureAwait(false);
        manyVM.MarkerImage = image;

        Dispatcher.UIThread.Post(() =>
        {
            Markers.Clear();
            Markers.Add(manyVM);
        });
    }
}
