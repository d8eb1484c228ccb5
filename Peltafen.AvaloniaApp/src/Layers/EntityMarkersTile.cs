/*
 * Builds the map markers for one tile from the entities stored in the world's entity regions. The
 * constructor computes the tile's block area and starts an update without awaiting it. The update
 * loads one region, scans every chunk of the area and counts all entities while keeping only the
 * first MaxMarkerCount. If the count stays within that limit, each kept entity gets its own
 * EntityLocationViewModel. Otherwise a single ManyMarkersViewModel is placed at the mean position.
 * Markers is then replaced on the UI thread.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Avalonia.Threading;
using Caliburn.Micro;
using Nito.AsyncEx;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using Peltafen.AvaloniaApp.Services;
using Peltafen.AvaloniaControls.Extensions;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Project;

namespace Peltafen.AvaloniaApp.Layers;

public class EntityMarkersTile : MarkerTile
{
    /// <summary>
    /// Above this many entities in a tile, one summary marker replaces the individual markers.
    /// </summary>
    public const int MaxMarkerCount = 10;

	public MarkerImageProvider MarkerImageProvider { get; }

    private readonly AsyncLock _updateLock = new();

    private readonly MultipleDisposable _disposables = new();

    public EntityMarkersTile(
        TileKey tileKey,
        int tileSize,
        WorkspaceDimension workspaceDimension,
        MarkerImageProvider markerImageProvider)
        : base(tileKey, tileSize)
    {
        WorkspaceDimension = workspaceDimension;
        MarkerImageProvider = markerImageProvider;

        BlockRect = TileKey.ToTilePoint().ToBlockRect(tileSize).ScaleBy(-TileKey.ZoomLevel);

        UpdateMarkersAsync();
    }

    public BlockRect BlockRect { get; }

    public WorkspaceDimension WorkspaceDimension { get; }

    private WorldMetrics WorldMetrics => WorkspaceDimension.WorkspaceLevel.World.WorldMetrics;

    private async Task UpdateMarkersAsync()
    {
        // Negative zoom levels produce no markers, so Markers keeps whatever the base class set
        // up.
        if (TileKey.ZoomLevel < 0)
		{
			return;
        }

        // The lock serializes updates so two runs cannot interleave their chunk scans or marker
        // replacements.
        using (await _updateLock.LockAsync().ConfigureAwait(false))
        {
            // Only the region holding the area's top-left corner is loaded, and every chunk below
            // is requested from it. The region is disposed when the lock scope ends.
            using var region = WorkspaceDimension.WorldDimension.EntityRegions is null 
                ? null
                : await WorkspaceDimension.WorldDimension.EntityRegions.GetRegion(BlockRect.ToRegionRect(WorldMetrics).TopLeft, CancellationToken.None).ConfigureAwait(false);
            // Without entity regions or a region at that corner, the markers are left unchanged.
            if (region is null) return;

            var scanArea = BlockRect.ToChunkRect(WorldMetrics);

            var entities = new List<IWorldEntity>();
            
            var count = 0;
            long sumX = 0, sumZ = 0;
            
            // Chunks without data come back null and are skipped.
            foreach (var p in scanArea.EnumChunksZx())
            {
                using var chunk = await region.GetChunk(p, CancellationToken.None).ConfigureAwait(false);
                if (chunk is null) continue;

                foreach (var entity in chunk.Entities)
                {
                    // Every entity counts toward the total and the position sums, even after the
                    // first MaxMarkerCount have been kept.
                    count++;
                    sumX += entity.Location.X;
                    sumZ += entity.Location.Z;

                    if (count <= MaxMarkerCount)
                    {
                        entities.Add(entity);
                    }
                }
            }

            // show details of each entity
            if (count <= MaxMarkerCount)
            {
                // View models come from IoC. World is assigned before Entity because setting
                // Entity computes Name, which needs World.
                var vms = entities.Select(
                    p =>
                    {
                        var vm = IoC.Get<EntityLocationViewModel>();
                        vm.World = WorkspaceDimension.WorkspaceLevel.World;
                        vm.Entity = p;
                        return vm;
                    })
                .ToList();

                // The list is built on the worker thread, so the posted action only swaps the
                // contents of Markers on the UI thread.
                Dispatcher.UIThread.Post(() =>
                {
                    Markers.Clear();
                    Markers.AddRange(vms);
                });
            }
            // compress view of many entities
            else
            {
	            // Integer division gives the mean position. For example, 11 entities whose X
	            // values sum to 100 give an X of 9.
	            var location = new BlockPoint(
		            (int)(sumX / count),
		            (int)(sumZ / count));

                var vm = IoC.Get<ManyMarkersViewModel>();
                vm.ContentLocation = location.ToPoint();
                // The summary marker reports the full count, not just the kept entities.
                vm.MarkerCount = count;

                Dispatcher.UIThread.Post(() =>
                {
                    Markers.Clear();
                    Markers.Add(vm);
                });
            }
        }
    }
}
