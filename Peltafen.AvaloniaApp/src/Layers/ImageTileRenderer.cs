using System.Collections.Concurrent;
using Nito.AsyncEx;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.Common;
using Serilog;

namespace Peltafen.AvaloniaApp.Layers;

// Draws the tiles of an image tile layer: told of each tile that comes into view and each that leaves it.
public interface IImageTileRenderer : IAsyncDisposable
{
    void TilesChanged(List<IRef<ITile>> tilesCreated, List<IRef<ITile>> tilesDropped);
}

// One tile to draw: keeps the tile until Finish; cancelled when the tile leaves the view before.
public sealed class ImageTileRenderState
{
    private readonly Action<ImageTileRenderState> _onFinish;
    private IRef<ITile> _tileRef;
    /// <summary>
    /// This is 0 until Finish and 1 after; it only ever goes from 0 to 1.
    /// </summary>
    private int _finished;

    public ImageTileRenderState(IRef<ITile> tileRef, Action<ImageTileRenderState> onFinish)
    {
        _tileRef = tileRef;
        _onFinish = onFinish;
        TileKey = tileRef.Item.TileKey;
    }

    public IRef<ITile> TileRef => _tileRef;

    public TileKey TileKey { get; }

    public CancellationTokenSource CtsTokenSource { get; } = new();

    public Task Finish()
    {
        // Exchange lets only the first Finish call act. Later calls do nothing.
        if (Interlocked.Exchange(ref _finished, 1) == 0)
        {
            _onFinish(this);
            // Releases the clone taken in TilesChanged.
            _tileRef.Dispose();
        }

        return Task.CompletedTask;
    }
}

// Starts a render for the tiles that come into view (StartRenderCore) and cancels those that leave it.
public abstract class ImageTileRenderer : IImageTileRenderer
{
    /// <summary>
    /// There is at most one state per tile key; the newest one wins.
    /// </summary>
    private readonly ConcurrentDictionary<TileKey, ImageTileRenderState> _states = new();
    private readonly AsyncCountdownEvent _rendersStarting = new(0); // disposing waits for them: they reach services the map's owner disposes next

    protected ImageTileRenderer(ILogger logger)
    {
        Logger = logger;
    }

    protected ILogger Logger { get; }

    public void TilesChanged(List<IRef<ITile>> tilesCreated, List<IRef<ITile>> tilesDropped)
    {
        // Drops are handled before creates, so a key that is dropped and re-created in one call
        // gets a fresh state.
        foreach (var tile in tilesDropped)
            if (_states.TryRemove(tile.Item.TileKey, out var dropped))
                dropped.CtsTokenSource.Cancel();

        // Each tile is cloned so it lives until its Finish, whatever the caller does with its own
        // refs.
        var states = tilesCreated.Select(t => new ImageTileRenderState(t.Clone(), Finished)).ToList();
        // Replacing a state for the same key cancels the old render.
        foreach (var state in states)
            _states.AddOrUpdate(state.TileKey, state, (_, old) =>
            {
                old.CtsTokenSource.Cancel();
                return state;
            });

        if (states.Count > 0)
        {
            // The count is taken before starting, so a dispose right after still waits for this
            // batch.
            _rendersStarting.AddCount();
            _ = StartRenderAsync(states);
        }
    }

    protected abstract Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states);

    private async Task StartRenderAsync(IReadOnlyList<ImageTileRenderState> states)
    {
        try
        {
            await StartRenderCore(states).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Error(ex, "Tile render failed: {Message}", ex.Message);
        }
        finally
        {
            // This always signals, even on failure or cancellation, or dispose would wait forever.
            _rendersStarting.Signal();
        }
    }

    /// <summary>
    /// Removes only if the entry is still this state, so a late Finish can't remove a newer state
    /// for the same key.
    /// </summary>
    private void Finished(ImageTileRenderState state) => _states.TryRemove(KeyValuePair.Create(state.TileKey, state));

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore().ConfigureAwait(false);
        GC.SuppressFinalize(this);
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        // Cancels every render. Their later Finish calls find nothing left to remove.
        foreach (var state in _states.Values)
            state.CtsTokenSource.Cancel();
        _states.Clear();
        await _rendersStarting.WaitAsync().ConfigureAwait(false);
    }
}
