/*
 * Renders the selected area of one world dimension into a single image and saves it to the output
 * file. The method opens the world and the dimension, then settles the selection as a block
 * rectangle, either from the options or from the dimension's region bounds. It picks the regions
 * inside that selection and builds one render request per region. Each request's completion
 * callback draws the region's pixels into one shared Bgra32 buffer under a lock and widens a
 * bounding rectangle of rendered pixels. Only after every callback has finished is the buffer
 * optionally cropped to that rectangle and written to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicModel.Idm;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Serilog;
using Peltafen.Core;
using Peltafen.Core.Geometry;
using Peltafen.Core.Model.Workspaces;
using Peltafen.Core.Parsers;
using Peltafen.Core.Processing;
using Peltafen.Core.Tiles.ImageSharp;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;
using Peltafen.Project;

namespace Peltafen.WebExport
{
    /// <summary>
    /// Whole map image exporter.
    /// </summary>
    public class ImageMapExport
    {
        /// <summary>
        /// Tagged with SourceContext set to the class name, so every entry written by the export
        /// can be filtered by its source.
        /// </summary>
        protected readonly ILogger Logger;

        public ImageMapExport(ImageMapExportOptions options,
            IFactory factory,
            IWorkspaceMapSettings mapSettings,
            ILogger logger)
        {
            Options = options;
            Factory = factory;
            MapSettings = mapSettings;
            Logger = logger.ForContext("SourceContext", nameof(ImageMapExport));
        }

        public ImageMapExportOptions Options { get; }

        public IFactory Factory { get; }

        public IWorkspaceMapSettings MapSettings { get; }

        /// <summary>
        /// Throws InvalidOperationException when LevelPath or OutputFileName is null, and a plain
        /// Exception when the world or dimension cannot be opened or the selection is empty; the
        /// token is passed to loading, workspace creation and every render request.
        /// </summary>
        public async Task RunAsync(
            CancellationToken ctsToken,
            IProgressHandler? progressHandler = null)
        {
            var startTime = DateTime.Now;

            if (Options.LevelPath == null)
                throw new InvalidOperationException("LevelPath must be specified");
            if (Options.OutputFileName == null)
                throw new InvalidOperationException("OutputFileName must be specified");

            Logger.Information("World path: {source}", Options.LevelPath);
            Logger.Information("Dimension: {dimension}", Options.DimensionId);

            var world = await World.GetWorldAsync(Options.LevelPath, Logger, ctsToken, progressHandler)
                .ConfigureAwait(false);
            if (world == null)
                throw new Exception("Cannot open world");

            // With no DimensionId set, the first id from EnumDimensionIds is used, and First
            // throws if that sequence is empty.
            var dim = await world.GetDimensionAsync(Options.DimensionId ?? world.EnumDimensionIds().First(), ctsToken,
                progressHandler).ConfigureAwait(false);
            if (dim == null)
            {
                throw new Exception("Cannot open dimension");
            }

            Logger.Information("Dimension loaded: {dimensionId}", dim.DimensionId);
            LoggingTools.LogWorldInfo(Logger, world);

            var selectedRegionRect = dim.Regions.BoundsRegionRect;
            var worldSelectedBlockRect = selectedRegionRect.ToBlockRect(world.WorldMetrics);

            var regionsWithHash = dim.Regions.GetRegionsWithHash();

            Logger.Information("World rectangle: r{regionRect}, {blockWidth} x {blockHeight} blocks",
                selectedRegionRect, worldSelectedBlockRect.Width, worldSelectedBlockRect.Height);
            Logger.Information("World regions: {regionCount}", regionsWithHash.Count);

            // An empty AreaRect means the whole world. The emptiness check after this branch also
            // catches a world whose region bounds convert to an empty block rectangle.
            var selectedBlockRect = Options.AreaRect;
            if (selectedBlockRect.IsEmpty)
            {
                Logger.Information("Selected rectangle: none (entire world)");
                selectedBlockRect = worldSelectedBlockRect;
            }
            else
            {
                Logger.Information("Selected rectangle: b{area}", selectedBlockRect);
            }

            if (selectedBlockRect.IsEmpty)
                throw new Exception("Selected rectangle cannot be empty");

            // The region rectangle is rebuilt from the chosen block selection, so the region
            // filter below follows the selection and not the world bounds.
            selectedRegionRect = selectedBlockRect.ToRegionRect(world.WorldMetrics);

            var selectedRegions = dim.Regions.GetRegions()
                .Where(r => selectedRegionRect.Contains(r))
                .ToArray();
            Logger.Information("Selected regions: {regionCount}", selectedRegions.Length);

            Logger.Information("Output file name: {output}", Options.OutputFileName);
            // The image format comes only from the output file's extension, and it later decides
            // both the default background and the JPEG size warning.
            var imageFormat = ImageSharpSerializer.GetImageFormatForExtension(Path.GetExtension(Options.OutputFileName));
            Logger.Information("Output file format: {format}", imageFormat.ToString().ToUpper());
            Logger.Information("Zoom level: {zoomLevel}", Options.Zoom);

            // Calculate image size
            var mapImageSizeInPixels =
                new IntSize(selectedBlockRect.Width, selectedBlockRect.Height).ScaleBy(Options.Zoom);
            var destWidth = mapImageSizeInPixels.X;
            var destHeight = mapImageSizeInPixels.Z;

            Logger.Information("Output image size: {width} x {height} pixels", destWidth, destHeight);
            // Four bytes per Bgra32 pixel, so a 10000 x 10000 image reports 400 MB for the
            // destination buffer alone.
            Logger.Information("Required memory: {memory} MB", destWidth * destHeight * 4 / 1e6);
            if (destWidth > 65535) Logger.Warning("Output image width {ImageWidth} is greater than 65535.", destWidth / 65536);
            if (destHeight > 65535) Logger.Warning("Output image height {ImageWidth} is greater than 65535.", destHeight / 65536);

            if (destWidth > 65535 || destHeight > 65535)
            {
                if (imageFormat == ImageFormat.Jpeg)
                    Logger.Warning("Output image size is greater than the maximum size of 65535 x 65535 pixels supported by JPEG.");
            }

            // The workspace, dimension layer and map are built in this order because each wraps
            // the one before. The using declarations dispose them in reverse, the map first and
            // the workspace last.
            await using var workspace = await WorkspaceLevel.CreateAsync(Factory, world, ctsToken).ConfigureAwait(false);
            await using var layer = new WorkspaceDimension(workspace, dim, Logger);
            using var map = await WorkspaceMap.CreateAsync(
                layer,
                MapSettings,
                Options.JavaClientJarFileName,
                Options.BedrockVanillaResourcePackFileName,
                logger: Logger,
                ctsToken: ctsToken).ConfigureAwait(false);

            // Starts empty and only grows, as each callback merges in the pixels it drew; Trim
            // later crops to it.
            var destImageRect = IntRect.Empty;
            int renderedChunks = 0;

            // Transparent when the format and its settings support transparency, otherwise white.
            // A BackgroundColor that parses as RGB overrides either default, and one that fails to
            // parse leaves the default in place.
            var backgroundColor = ImageSharpSerializer.SupportsTransparency(imageFormat, Options.ImageFormatSettings)
                ? Color.Transparent.ToPixel<Bgra32>() : Color.White.ToPixel<Bgra32>();
            if (ColorParser.TryParseRgb(Options.BackgroundColor, out var backgroundColorRgb))
                backgroundColor = new Bgra32(backgroundColorRgb.R, backgroundColorRgb.G, backgroundColorRgb.B, backgroundColorRgb.A);

            // assembly of whole image from regions
            var pixels = new Bgra32[destWidth * destHeight];
            var destPixels = new Memory<Bgra32>(pixels);
            destPixels.Span.Fill(backgroundColor);

            // destImage wraps the same pixels array that was just filled, so drawing into it
            // writes straight into that array, which the save step reads back.
            using var destImage = Image.WrapMemory<Bgra32>(destPixels, destWidth, destHeight);

            var selectedRegionCount = selectedRegions.Length;
            int processedRegionCount = 0;
            // Guards both destImage and destImageRect, since completion callbacks may run
            // concurrently.
            var destImageLock = new object();

            // Process regions
            {
                var requests = new List<TerrainRenderRequest<Bgra32>>();
                var requestTasks = new List<Task>();
                foreach (var region in selectedRegions)
                {
                    // Passed as the request's offset argument; it packs the X coordinate of
                    // region.ScaleBy(-3), shifted left 15 bits, together with its Z coordinate.
                    var destPixelOffset = (region.ScaleBy(-3).X << 15) + region.ScaleBy(-3).Z;

                    // The region's blocks are clipped to the selection, so regions on the
                    // selection's edge render only their overlapping part.
                    var regionRenderBlockRect = region.ToBlockRect(world.WorldMetrics)
                        .Intersect(selectedBlockRect);
                    // Rendering never uses a negative zoom. For a negative Zoom the region is
                    // rendered at zoom 0 and shrunk afterwards in the callback.
                    var regionRenderImageSize =
                        new IntSize(regionRenderBlockRect.Width, regionRenderBlockRect.Height)
                            .ScaleBy(Math.Max(Options.Zoom, 0));

                    // One completion source per request, set by the callback, lets the method wait
                    // until every callback has actually finished drawing.
                    var completionSource = new TaskCompletionSource();
                    requestTasks.Add(completionSource.Task);
                    
                    requests.Add(new TerrainRenderRequest<Bgra32>(
                        regionRenderBlockRect,
                        Math.Max(Options.Zoom, 0),
                        ctsToken,
                        destPixelOffset,
                        async r =>
                        {
                            // The finally block always completes the task, even when loading or
                            // drawing throws, so the later Task.WhenAll cannot hang; such an
                            // exception is not surfaced through that task.
                            try
                            {
                                // Interlocked, because several region callbacks may add to the
                                // shared chunk count at once.
                                Interlocked.Add(ref renderedChunks, r.Result.RenderedChunks);

                                // The region's pixels are read at the size they were rendered at,
                                // which uses the zoom clamped to 0 or more.
                                using var image = Image.LoadPixelData<Bgra32>(r.DestPixels.Span,
                                    regionRenderImageSize.Width, regionRenderImageSize.Height);
                                // For a negative zoom the rendered image is resized to the block
                                // size scaled by the real Zoom, using the Lanczos8 resampler and
                                // no companding.
                                if (Options.Zoom < 0)
                                {
                                    var shrinkSize = new IntSize(regionRenderBlockRect.Width, regionRenderBlockRect.Height)
                                        .ScaleBy(Options.Zoom);
                                    image.Mutate(ctx => ctx.Resize(
                                        new Size(shrinkSize.X, shrinkSize.Z),
                                        KnownResamplers.Lanczos8,
                                        false));
                                }

                                // Position in the output image is relative to the selection's
                                // top-left corner and then scaled by the zoom. For example, with
                                // the selection starting at block X -512 and the region at X 0,
                                // the region lands at 512 before scaling.
                                var pixelOffset = regionRenderBlockRect.Translate(-1 * (BlockVector)selectedBlockRect.TopLeft)
                                    .ToTileRect()
                                    .ScaleBy(Options.Zoom)
                                    .TopLeft;
                                // Drawing and widening the bounding rectangle happen in one locked
                                // block, so the rectangle always matches what has been drawn.
                                lock (destImageLock)
                                {
                                    // The copy itself is not thread safe
                                    destImage.Mutate(d =>
                                        d.DrawImage(image, new Point(pixelOffset.X, pixelOffset.Z), 1f));

                                    // The renderer reports pixels at its clamped zoom, so the
                                    // extra scale by Min(0, Zoom) only matters for a negative
                                    // Zoom, where it matches the shrink. The rectangle is then
                                    // moved to the region's place in the output.
                                    var updatedRect = r.Result.RenderedPixelRect
                                        .ScaleBy(Math.Min(0, Options.Zoom))
                                        .Translate(pixelOffset);
                                    destImageRect = IntRect.BoundsRectOf(destImageRect, updatedRect);
                                }

                                // The fraction uses processedRegionCount, which the second
                                // delegate increments, so progress follows that counter and not
                                // the number of finished callbacks.
                                progressHandler?.Progress((double)processedRegionCount / selectedRegionCount, null);
                            }
                            finally
                            {
                                completionSource.SetResult();
                            }
                        },
                        r =>
                        {
                            // The second delegate counts the region and logs its position in the
                            // run as a percentage with two decimals.
                            Interlocked.Increment(ref processedRegionCount);
                            Logger.Information(
                                "Rendering region r{region}, {progress} / {total}, {percentage}%",
                                region,
                                processedRegionCount,
                                selectedRegionCount,
                                (processedRegionCount * 100.0 / selectedRegionCount).ToString("0.00")
                            );
                        }));
                }
                
                // All requests are handed to one render service created from the map, after the
                // map has been fully built above.
                var renderService = map.CreateTerrainRenderService();
                await renderService.StartRenderAsync(requests).ConfigureAwait(false);

                // Wait for all tasks to complete to make sure there is no more parallel run
                await Task.WhenAll(requestTasks).ConfigureAwait(false);
                
                // Timed from the start of RunAsync, so world loading and setup are included in the
                // chunks-per-second figure.
                var renderTime = DateTime.Now - startTime;
                Logger.Information("Chunks rendered: {chunkCount} in {time}, speed: {speed} chunks/s",
                    renderedChunks, renderTime,
                    (int)(renderedChunks / renderTime.TotalSeconds));
            }

            // Save image to file
            using (var resultImage = Image.LoadPixelData<Bgra32>(pixels.AsSpan(), destWidth, destHeight))
            {
                // Trim crops to the union of rendered pixel rectangles, which drops
                // background-only margins around the drawn area.
                if (Options.Trim)
                {
                    Logger.Information("Trimming output image to {w} x {h} pixels", destImageRect.Width,
                        destImageRect.Height);
                #pragma warning disable CS8622
                    resultImage.Mutate(ctx => { ctx.Crop(destImageRect.ToRectangle()); });
                #pragma warning restore CS8622
                }

                Logger.Information("Saving output image");

                // The saved format follows the file extension, with ImageFormatSettings passed
                // through to the serializer.
                await ImageSharpSerializer.SaveImageToFileAsync(resultImage, Options.OutputFileName, Options.ImageFormatSettings).ConfigureAwait(false);
            }
        }
    }
}
