using Avalonia.Media;
using Peltafen.AvaloniaControls.Map.Model;

namespace Peltafen.AvaloniaControls.Map.Tile.Caching;

/// <summary>Keeps the images of the tiles that left the view, the least recently added dropped first.</summary>
public sealed class TileImageCache(int capacity) : IDisposable
{
    private readonly Dictionary<TileKey, LinkedListNode<(TileKey Key, IImage Image)>> _nodes = new();
    private readonly LinkedList<(TileKey Key, IImage Image)> _order = new();

    public void Add(TileKey key, IImage image)
    {
        (Take(key) as IDisposable)?.Dispose();
        _nodes[key] = _order.AddFirst((key, image));
        while (_order.Count > capacity)
            (Take(_order.Last!.Value.Key) as IDisposable)?.Dispose();
    }

    /// <summary>Removes the image of the key from the cache and hands it to the caller.</summary>
    public IImage? Take(TileKey key)
    {
        if (!_nodes.Remove(key, out var node))
            return null;
        _order.Remove(node);
        return node.Value.Image;
    }

    public void Dispose()
    {
        foreach (var (_, image) in _order)
            (image as IDisposable)?.Dispose();
        _order.Clear();
        _nodes.Clear();
    }
}
