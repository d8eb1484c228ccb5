/*
 * Debug renderer that makes tile layout visible on the map. Tiles are handled one at a time: each
 * image is built in a fresh array, loaded on the UI thread, and only then is its state finished.
 */
using Avalonia;
using Avalonia.Platform;
using CommunityToolkit.HighPerformance;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.Tile.Caching;
using Peltafen.Common;
using Peltafen.Geometry;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Serilog;
using Peltafen.Allocation;

namespace Peltafen.AvaloniaApp.Layers.DebugTile;

public class DebugImageTileRenderer(int tileSize, ILogger logger) : ImageTileRenderer(logger)
{
    /// <summary>
    /// The fixed seed 0 makes the colour sequence repeat between runs. The lock serialises use
    /// because Random is not thread-safe.
    /// </summary>
    public Random Rng = new Random(0);

    public int TileSize { get; } = tileSize;

    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states)
    {
        // each tile: a translucent colour of its own, its edge outlined
        foreach (var state in states)
        {
            var tile = (IAvaloniaImageTile)state.TileRef.Item;
            var size = tile.TileSize;
            var pixels = new Bgra32[size * size];
            // Fill alpha is 64, border alpha 200.
            Bgra32 fill, edge = new(255, 255, 255, 200);
            lock (Rng)
                fill = new Bgra32((byte)Rng.Next(256), (byte)Rng.Next(256), (byte)Rng.Next(256), 64);
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                pixels[y * size + x] = x == 0 || y == 0 || x == size - 1 || y == size - 1 ? edge : fill;
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => tile.LoadImage(pixels.AsMemory(), size, size));
            await state.Finish().ConfigureAwait(false);
        }
    }
}
