/*
 * Paints Minecraft biome maps into map tiles from a world seed, using the Cubiomes generator.
 * CubiomesImageTileRenderer reads the seed and dimension, and parses a game version from the
 * world's display version. For each tile it starts a background job that creates a short-lived
 * CubiomesImageRenderer, has it fill a transparent pixel buffer, and loads the result into the
 * tile on the UI thread. CubiomesImageRenderer owns one CubiomesGenerator. It turns a zoom level
 * into a sampling scale and an upscaling factor, and maps each generated biome id through the
 * biome number map to a colour. Point lookups take the same path with a single-cell query.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.Tile.Caching;
using Peltafen.Core.Render.Terrain;
using Peltafen.Common;
using Peltafen.Cubiomes;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BiomeRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt;
using Serilog;
using CommunityToolkit.HighPerformance;
using Peltafen.Allocation;

namespace Peltafen.AvaloniaApp.Layers.Cubiomes;

/// <summary>
/// Wraps one CubiomesGenerator built for a fixed seed, dimension and version; disposing the
/// renderer disposes that generator.
/// </summary>
public class CubiomesImageRenderer(
    ulong seed,
    string dimension,
    int major, int minor, int patch,
    IBiomeNumberMap biomeNumberMap,
    ITerrainRendererBiomeColorProvider biomeColorProvider) : IDisposable
{
    private readonly CubiomesGenerator _generator = new CubiomesGenerator(seed, dimension, major, minor, patch);

    public void Dispose()
    {
        _generator.Dispose();
    }

    public async Task RenderBiomeMap(
        int tileSize, int tileBlockSize, int zoomLevel, 
        int blockX, int blockZ, int blockY,
        Memory<Bgra32> destMemory, int imageWidth, int imageHeight,
        int imageX, int imageY,
        CancellationToken token)
    {
        // Blocks per biome sample. At zoom -2 and above the generator is sampled every 4 blocks,
        // and each zoom step below -2 doubles it, so -3 gives 8 and -4 gives 16.
        var pixelsPerBlock = zoomLevel >= -2 ? 4 : 1 << -zoomLevel;
        // Zoom levels below -8 would need more than 256 blocks per sample, so they return without
        // drawing and leave the caller's buffer untouched.
        if (pixelsPerBlock > 256)
        {
            return;
        }
        // Pixels drawn per sample along each axis: 1 at zoom -2 and below, doubling per step
        // above. Example: zoom 0 with a tile spanning 64 blocks gives scale 4, 16 samples per
        // side, each drawn as a 4x4 square, for 64 pixels.
        var ppm = zoomLevel < -2 ? 1 : 1 << (zoomLevel + 2);

        // Position and size are in sample units, found by integer division by the scale. The y
        // value divides the block height by 4 with flooring, so -1 maps to -1 rather than 0, and
        // only one vertical layer is requested.
        var range = new CubiomesSharp.LibraryImports.CubiomesRange()
        {
            scale = pixelsPerBlock,
            x = blockX / pixelsPerBlock,
            z = blockZ / pixelsPerBlock,
            sx = tileBlockSize / pixelsPerBlock,
            sz = tileBlockSize / pixelsPerBlock,
            y = (int)Math.Floor((double)blockY / 4),
            sy = 1,
        };

        await Task.Run(() =>
        {
            // Alloc biome buffer
            var bufferLength = _generator.GetBiomeBufferLength(range.scale, range.sx, range.sy, range.sz);
            // The pooled buffer is returned when the lambda ends, after its samples have been
            // copied into destMemory.
            using var destPixels = Allocator<int>.Shared.Allocate(bufferLength);

            _generator.GenerateBiomes(destPixels.Memory, range);

            // Both spans are indexed [row, column]. The sample grid is square here because sx and
            // sz are computed the same way.
            var srcSpan = destPixels.Memory.AsMemory2D(range.sx, range.sz).Span;
            var destSpan = destMemory.AsMemory2D(imageHeight, imageWidth).Span;

            for (var z = 0; z < range.sz; z++)
            {
                for (var x = 0; x < range.sx; x++)
                {
                    var id = srcSpan[z, x];
                    var biome = biomeNumberMap.GetBiome(id);
                    // Biomes with no colour are painted all-zero, which is fully transparent
                    // black.
                    var color = new Color(biomeColorProvider.GetBiomeColor(biome.Index) ?? new Rgba32(0)).ToPixel<Bgra32>();
                    for (var y2 = 0; y2 < ppm; y2++)
                    {
                        for (var x2 = 0; x2 < ppm; x2++)
                        {
                            // Each sample fills a ppm x ppm square, offset by imageX and imageY in
                            // the destination image.
                            destSpan[imageY + z * ppm + y2, imageX + x * ppm + x2] = color;
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Single-point lookup at the given height, run on the thread pool, returning the biome mapped
    /// from the generator's numeric id.
    /// </summary>
    public async Task<IBiome> GetBiomeAt(BlockPoint blockPoint, int y)
    {
        return await Task.Run(() =>
        {
            var id = _generator.GetBiomeAt(blockPoint.X, y, blockPoint.Z);
            return biomeNumberMap.GetBiome(id);
        });
    }
}

/// <summary>
/// Tile renderer for the Cubiomes layer. Seed and BlockY can be changed after construction and are
/// read as each tile is rendered.
/// </summary>
public class CubiomesImageTileRenderer : ImageTileRenderer
{
    public long? Seed { get; set; }
    public int? BlockY { get; set; }

    /// <summary>
    /// Version parts stay -1 when the display version cannot be parsed.
    /// </summary>
    private readonly int _major = -1;
    private readonly int _minor = -1;
    private readonly int _patch = -1;
    private readonly string _dimensionId;
    private readonly IBiomeNumberMap _biomeNumberMap;
    private readonly ITerrainRendererBiomeColorProvider _biomeColorProvider;

    public CubiomesImageTileRenderer(
        IWorld world,
        IWorldDimension dimension,
        IBiomeNumberMap biomeNumberMap,
        ITerrainRendererBiomeColorProvider biomeColorProvider,
        ILogger logger) : base(logger)
    {
        _biomeNumberMap = biomeNumberMap;
        _biomeColorProvider = biomeColorProvider;
        Seed = world.Properties.RandomSeed;
        _dimensionId = dimension.DimensionId;

        // Accepts 'major.minor' with an optional '.patch' and any suffix. '1.20.4' gives 1, 20, 4;
        // '1.20' leaves patch at -1; a null version becomes an empty string that does not match,
        // so all three stay -1.
        var versionMatch = Regex.Match(world.Properties.DisplayVersion ?? string.Empty, @"(\d+)\.(\d+)(\.(\d+))?.*");
        if (versionMatch.Success)
        {
            _major = int.Parse(versionMatch.Groups[1].Value);
            _minor = int.Parse(versionMatch.Groups[2].Value);
            if (versionMatch.Groups[4].Success)
            {
                _patch = int.Parse(versionMatch.Groups[4].Value);
            }
        }
    }

    protected override async Task StartRenderCore(IReadOnlyList<ImageTileRenderState> states)
    {
        foreach (var state in states)
        {
            // Without a seed nothing can be generated, so the tile is finished with no image.
            if (Seed is null)
            {
                await state.Finish().ConfigureAwait(false);
                continue;
            }
            
            // Cloning the reference keeps the tile alive for the background job; the clone is
            // disposed in the finally block.
            var tileRef = state.TileRef.Clone();
            var tile = (IAvaloniaImageTile)tileRef.Item;
            var tileSize = tile.TileSize;
            // The job is not awaited, so this method returns once every tile has been dispatched,
            // and tiles complete independently.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Block area this tile covers at its zoom level; its width becomes the
                    // tileBlockSize passed to RenderBiomeMap.
                    var blockRect = new IntRect(tile.TileX, tile.TileZ, 1, 1).ToBlockRect(tileSize).ScaleBy(-tile.ZoomLevel);

                    var imageWidth = tileSize; 
                    var imageHeight = tileSize;

                    using var destPixels = Allocator<Bgra32>.Shared.Allocate(imageWidth * imageHeight);
                    var destMemory = destPixels.Memory.Slice(0, imageWidth * imageHeight);
                    // Pixels the renderer does not paint, such as at zoom levels it skips, stay
                    // transparent.
                    destMemory.Span.Fill(new Bgra32(0, 0, 0, 0));

                    // A new generator is created per tile and disposed once the image has been
                    // loaded.
                    using (var renderer = new CubiomesImageRenderer(
                               (ulong)Seed.Value,
                               _dimensionId, _major, _minor, _patch,
                               _biomeNumberMap, _biomeColorProvider))
                    {
                        // Height defaults to 319 when BlockY is unset.
                        await renderer.RenderBiomeMap(
                                tileSize, blockRect.Width, tile.ZoomLevel, 
                                blockRect.X, blockRect.Z,
                                BlockY ?? 319, destMemory, imageWidth, imageHeight, 0, 0, state.CtsTokenSource.Token)
                            .ConfigureAwait(false);

                        // Loading the image touches UI objects, so it runs on the UI thread. The
                        // pixel buffer is still alive here because its using scope encloses this
                        // call.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            tile.LoadImage(destMemory, imageWidth, imageHeight, resize: false);
                        }).GetTask().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Runs on success and failure alike, so the render state is finished and the
                    // tile reference released either way.
                    await state.Finish().ConfigureAwait(false);
                    tileRef.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// Requires Seed to be set; a null Seed makes Seed!.Value throw InvalidOperationException.
    /// Height is BlockY or 319, as in tile rendering.
    /// </summary>
    public async Task<IBiome> GetBiomeAt(BlockPoint blockPoint)
    {
        using var renderer = new CubiomesImageRenderer(
            (ulong)Seed!.Value,
            _dimensionId, _major, _minor, _patch,
            _biomeNumberMap, _biomeColorProvider);
        return await renderer.GetBiomeAt(blockPoint, BlockY ?? 319);
    }
}
