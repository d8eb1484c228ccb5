/*
 * Renders map tiles that mark slime chunks. For each requested tile it clones the tile reference
 * and draws on a thread-pool task into an ImageSharp image. The image is handed to the tile on the
 * UI thread, and the render state is finished and the clone disposed even when drawing fails.
 * Whether a chunk is marked depends on the world type: Bedrock uses a per-thread Mersenne Twister
 * seeded from the chunk coordinates, and other types use a Java-style random seeded from the world
 * seed and the chunk coordinates.
 */
using System.Threading;
using Avalonia.Threading;
using Nito.AsyncEx;
using Serilog;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.AvaloniaApp.ExtLib;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;
using Peltafen.Common;
using Peltafen.Geometry;
using Peltafen.Level.DataSources;
using Layer = Peltafen.AvaloniaControls.Map.Model.Layer;

namespace Peltafen.AvaloniaApp.Layers.Slime;

public class SlimeChunkImageTileRenderer : ImageTileRenderer, IDisposable
{
    /// <summary>
    /// The generator is reseeded on every check, so each thread only needs its own instance;
    /// renders run concurrently on pool threads.
    /// </summary>
    private readonly ThreadLocal<MersenneTwister> _twister = new();

    public SlimeChunkImageTileRenderer(WorldType worldType, ulong seed, ILogger logger) : base(logger)
    {
        WorldType = worldType;
        Seed = seed;
    }

    public WorldType WorldType { get; }
    public ulong Seed { get; }

    public void Dispose()
    {
        _twister?.Dispose();
    }

    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states)
    {
        // The render tasks are not awaited, so this method returns as soon as every tile's task
        // has started.
        foreach (var state in states)
        {
            // The clone keeps the tile reference alive until the task's finally block disposes it.
            var clone = state.TileRef.Clone();
            var tile = (IAvaloniaImageTile)clone.Item;
            var tileSize = tile.TileSize;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The tile's grid cell is converted to the block rectangle it shows, using the
                    // tile size and zoom level. Later ScaleBy(tile.ZoomLevel) calls map blocks
                    // back to pixels.
                    var tileBlockRect = new IntRect(tile.TileX, tile.TileZ, 1, 1)
                        .ToBlockRect(tileSize)
                        .ScaleBy(-tile.ZoomLevel);
                    var (width, height) = (tileSize, tileSize);
                    using var img = new Image<Bgra32>(width, height, Color.Transparent.ToPixel<Bgra32>());
                    img.Mutate(ctx =>
                    {
                        ctx.Paint(canvas =>
                        {
                            var i = 0;

                            // Inflating by one chunk also covers the chunks just beyond the tile,
                            // so slime chunks that border the tile are still considered.
                            var chunkRectOutline = tileBlockRect.ToChunkRect(WorldMetrics.Minecraft).Inflate(1);
                            // All black fills are drawn before any green. Each black fill is one
                            // pixel larger than its chunk, and a later chunk's black would
                            // otherwise cover the green of a neighbor drawn earlier.
                            foreach (var chunkPoint in chunkRectOutline.EnumChunksZx())
                                if (IsSlimeChunk(chunkPoint))
                                {
                                    var rect = BlockRect.Intersect(chunkPoint.ToBlockRect(WorldMetrics.Minecraft),
                                            tileBlockRect)
                                        .Translate(-tileBlockRect.Left, -tileBlockRect.Top)
                                        .ScaleBy(tile.ZoomLevel);
                                    canvas.Fill(Brushes.Solid(Color.Black),
                                        new Rectangle(rect.X - i, rect.Z - i, rect.Width + 1 + i * 2,
                                            rect.Height + 1 + i * 2));
                                }

                            foreach (var chunkPoint in chunkRectOutline.EnumChunksZx())
                                if (IsSlimeChunk(chunkPoint))
                                {
                                    var rect = chunkPoint.ToBlockRect(WorldMetrics.Minecraft)
                                        .Translate(-tileBlockRect.Left, -tileBlockRect.Top)
                                        .ScaleBy(tile.ZoomLevel);
                                    // The green fill is inset by one pixel at the top and left,
                                    // which leaves a one-pixel black border around each slime
                                    // chunk.
                                    canvas.Fill(Brushes.Solid(Color.LightGreen),
                                        new Rectangle(rect.X + 1 - i, rect.Z + 1 - i, rect.Width - 1 + i * 2,
                                            rect.Height - 1 + i * 2));
                                }
                        });
                    });
                    // LoadImage is called on the UI thread; the image is disposed when this block
                    // ends.
                    await Dispatcher.UIThread.InvokeAsync(() => { tile.LoadImage(img, false); }).GetTask()
                        .ConfigureAwait(false);
                }
                finally
                {
                    await state.Finish().ConfigureAwait(false);
                    clone.Dispose();
                }
            });
        }
    }

    private bool IsSlimeChunk(ChunkPoint chunkPoint)
    {
        return WorldType == WorldType.Bedrock
            ? IsSlimeChunkBedrock(chunkPoint)
            : IsSlimeChunkJava(chunkPoint, Seed);
    }

    private bool IsSlimeChunkBedrock(ChunkPoint chunkPoint)
    {
        unchecked
        {
            // Inside unchecked, the product wraps before the cast to uint and is then XORed with
            // the Z coordinate to form the seed.
            var x = chunkPoint.X;
            var z = (uint)chunkPoint.Z;
            var seed = (uint)(x * 0x1F1F1F1F) ^ z;
            // The ThreadLocal has no value factory, so each thread creates its own generator on
            // first use.
            if (!_twister.IsValueCreated)
                _twister.Value = new MersenneTwister();
            var rng = _twister.Value;
            rng.init_genrand(seed);
            // A chunk is marked when the first 32-bit output after seeding is divisible by 10.
            return rng.genrand_int32() % 10 == 0;
        }
    }

    private bool IsSlimeChunkJava(ChunkPoint chunkPoint, ulong seed)
    {
        // Because + binds tighter than ^ in C#, the XOR applies to the whole sum. The Z-squared
        // term is multiplied as ulong, while the other products are computed before their cast.
        var rand = new JavaRandom(
            seed
            + (ulong)(chunkPoint.X * chunkPoint.X * 0x4c1906)
            + (ulong)(chunkPoint.X * 0x5ac0db)
            + ((ulong)(chunkPoint.Z * chunkPoint.Z)) * 0x4307a7
            + (ulong)(chunkPoint.Z * 0x5f24f) ^ 0x3ad8025F);
        return rand.NextInt(10) == 0;
    }
}
