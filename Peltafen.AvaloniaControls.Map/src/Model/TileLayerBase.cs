/*
 * Keeps the set of tiles covering the map viewport at the current zoom, each held through a
 * reference-counted IRef. UpdateVisibleTiles runs when the map or its ContentViewport changes
 * while visible, or when IsActuallyVisible becomes true. It drops tiles that lie outside the
 * visible tile rect or belong to another zoom. It creates missing tiles through CreateTile when
 * the layer is visible and the zoom lies within its range, then publishes both lists on
 * TilesChanged. Each held tile's PropertyChanged is routed to VisibleTilePropertyChanged.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;
using Peltafen.Common;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.Model;

public abstract class TileLayerBase : Layer
{
    /// <summary>
    /// Holds one IRef per key; removing an entry always goes with disposing that reference.
    /// </summary>
    private readonly ConcurrentDictionary<TileKey, IRef<ITile>> _visibleTiles = new();
    private readonly MultipleDisposable _disposables = new();
    private readonly Signal<ChangedTiles> _tilesChanged;


    protected TileLayerBase(string id, int tileSize) : base(id)
    {
        TileSize = tileSize;
        // Updates only while IsActuallyVisible, the second watched value, is true.
        this.WhenAnyValue(x => x.Map.ContentViewport, x => x.IsActuallyVisible).SubscribePrimitives(v =>
        {
            if (v.Property2) UpdateVisibleTiles();
        }).DisposeWith(_disposables);
        this.WhenAnyValue(x => x.Map).SubscribePrimitives(m => { UpdateVisibleTiles(); })
            .DisposeWith(_disposables);
        _tilesChanged = new Signal<ChangedTiles>().DisposeWith(_disposables);
        TilesChanged = _tilesChanged.AsObservable();
    }

    public event EventHandler? ContentChanged;

    // NOTE: for Tile Layers, if you dispose the tile you will dispose the reference, only call Clone if you want to keep it longer.VIP
    public IObservable<ChangedTiles> TilesChanged { get; }

    public int TileSize { get; }

    public virtual void RefreshTiles()
    {
    }

    public List<IRef<ITile>> GetVisibleTiles(bool clone)
    {
        // With clone true, each entry gets its own reference that the caller must dispose. With
        // false, the caller shares the layer's references, which UpdateVisibleTiles disposes when
        // the tile leaves the view.
        return _visibleTiles.Values.Select(t => clone ? t.Clone() : t).ToList();
    }

    protected virtual void OnContentChanged()
    {
        ContentChanged?.Invoke(this, EventArgs.Empty);
    }

    protected virtual void OnTilesChanged(List<IRef<ITile>> tilesCreated, List<IRef<ITile>> tilesDropped)
    {
        _tilesChanged.OnNext(new ChangedTiles(tilesCreated, tilesDropped));
    }

    protected virtual void VisibleTilePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        _disposables.Dispose();
    }

    protected virtual IntRect GetVisibleTileRect()
    {
        return Map != null
            ? ViewportTileInfo.FromViewportRect(Map.ContentViewport.ViewportRect, TileSize).VisibleTileRect
            : IntRect.Empty;
    }

    protected abstract ITile? CreateTile(TileKey tileKey);

    /// <summary>
    /// force drops every held tile, so all in-range tiles are created again.
    /// </summary>
    protected virtual void UpdateVisibleTiles(bool force = false)
    {
        if (Map == null)
            return;
        var tilesCreated = new List<IRef<ITile>>();
        var tilesDropped = new List<IRef<ITile>>();
        var visibleTileRect = GetVisibleTileRect();
        var zoomLevel = Map.ContentLocation.ZoomLevel;

        //-- remove and dispose the ones outside the bounds.
        var list = _visibleTiles.ToList();
        foreach (var kvp in list)
        {
            // A tile is kept only if its zoom matches and its point lies in the visible rect.
            if (!force && kvp.Key.ZoomLevel == zoomLevel && visibleTileRect.Contains(kvp.Key.ToTilePoint()))
                continue;
            _visibleTiles.Remove(kvp.Key, out _);
            kvp.Value.Item.PropertyChanged -= VisibleTilePropertyChanged;
            // The clone keeps the dropped tile alive past the layer's own Dispose until
            // subscribers have seen it.
            tilesDropped.Add(kvp.Value.Clone());
            kvp.Value.Dispose();
        }

        //-- get or create the ones missing.
        if (IsActuallyVisible &&
            zoomLevel >= (MinZoomLevel ?? int.MinValue) &&
            zoomLevel <= (MaxZoomLevel ?? int.MaxValue))
        {
            foreach (var tp in visibleTileRect.EnumIntPointsZx())
            {
                var tileKey = new TileKey(tp.X, tp.Z, zoomLevel);
                if (!_visibleTiles.ContainsKey(tileKey))
                {
                    var tile = CreateTile(tileKey);
                    if (tile == null)
                        continue;
                    // The layer keeps this reference, and a separate clone goes to subscribers.
                    var d = RefCountable.Create<ITile>(tile)!.Value;
                    _visibleTiles[tileKey] = d;
                    d.Item.PropertyChanged += VisibleTilePropertyChanged;
                    tilesCreated.Add(d.Clone());
                }
            }
        }

        //-- notify
        if (tilesCreated.Count > 0 || tilesDropped.Count > 0)
            OnTilesChanged(tilesCreated, tilesDropped);
        // Both lists hold clones made only for the notification, so they are released once
        // OnTilesChanged returns; a subscriber keeps a tile only by cloning it.
        foreach (var t in tilesCreated)
            t.Dispose();
        foreach (var t in tilesDropped)
            t.Dispose();
    }
}
