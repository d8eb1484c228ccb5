/*
 * A tile layer whose tiles come from a supplied function of the TileKey; a null return means that
 * key gets no tile and TileLayerBase skips it.
 */
using Avalonia.Rendering.SceneGraph;
using Avalonia.Threading;
using ReactiveUI;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaControls.Map.Model;

public class TileLayer(string id, int tileSize, Func<TileKey, ITile?> tileFunc) : TileLayerBase(id, tileSize)
{
    protected override ITile? CreateTile(TileKey tileKey)
    {
        if (tileFunc == null)
            throw new ObjectDisposedException("TileLayer has been disposed");
        return tileFunc(tileKey);
    }
}
