/*
 * A base tile identified by a TileKey, with X, Z and zoom copied from the key at construction;
 * subclasses release resources by overriding Dispose(bool).
 */
using System.Diagnostics.Contracts;
using ReactiveUI;

namespace Peltafen.AvaloniaControls.Map.Model;

public class Tile(TileKey tileKey, int tileSize) : ReactiveObject, ITile
{
    private int _disposed;
    public TileKey TileKey { get; } = tileKey;

    public int TileSize { get; } = tileSize;

    public int TileX { get; } = tileKey.X;

    public int TileZ { get; } = tileKey.Z;

    public int ZoomLevel { get; } = tileKey.ZoomLevel;

    public void Dispose()
    {
        // CompareExchange lets only the first call through, and any later call throws
        // ObjectDisposedException.
        ObjectDisposedException.ThrowIf(System.Threading.Interlocked.CompareExchange(ref _disposed, 1, 0) != 0, this);
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
