/*
 * Finds blocks that match an expression in one dimension of a world and writes one CSV line per
 * match, either to a file or to standard output. RunAsync opens the world and dimension and
 * narrows the region set to the requested area. It then builds one chunk-processor request per
 * region, clipped to the selected block rectangle. Each request's match callback formats the
 * configured fields and writes the line under a semaphore, and its completion callback logs
 * progress and completes a per-region task. The method enqueues all requests, waits for every
 * region task, then disposes the processor service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DynamicModel.Idm;
using Peltafen.Common;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Core.Expressions;
using Peltafen.Core.Processing;
using Peltafen.Geometry;
using Peltafen.Level;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Project;
using Serilog;
using Peltafen.Level.Abstractions.BlockRegistry;
namespace Peltafen.WebExport;

public class BlockFinderExport
{
    protected readonly ILogger Logger;

    public BlockFinderExport(BlockFinderExportOptions options, IFactory factory, ILogger logger)
    {
        this.Options = options;
        this.Factory = factory;
        this.Logger = logger.ForContext("SourceContext", nameof(BlockFinderExport));
    }

    public BlockFinderExportOptions Options { get; }
    public IFactory Factory { get; }

    public async Task RunAsync(ILogger logger, CancellationToken ctsToken, IProgressHandler progressHandler = null)
    {
        if (Options.LevelPath == null)
        {
            throw new InvalidOperationException("LevelPath must be specified");
        }

        IWorld world = await Peltafen.Level.DataSources.World
            .GetWorldAsync(Options.LevelPath, logger, ctsToken, progressHandler).ConfigureAwait(false);

        if (world == null)
        {
            throw new Exception("Cannot open world");
        }

        // Without a DimensionId, the first id the world enumerates is used, and First throws if
        // the world reports none.
        IWorldDimension dimension = await world.GetDimensionAsync(
                Options.DimensionId ?? world.EnumDimensionIds().First(),
                ctsToken, progressHandler)
            .ConfigureAwait(false);

        if (dimension == null)
        {
            throw new Exception("Cannot open dimension");
        }

        BlockRect superSet = Options.AreaRect;
        BlockRect worldBlockRect = dimension.Regions.BoundsRegionRect.ToBlockRect(world.WorldMetrics);
        HashSet<RegionPoint> regions = dimension.Regions.GetRegions().ToHashSet();
        // An empty AreaRect selects the whole world. Otherwise the area is clipped to the world's
        // bounds.
        BlockRect selectedBlockRect = superSet.IsEmpty ? worldBlockRect : BlockRect.Intersect(worldBlockRect, superSet);
        RegionRect selectedRegionRect = selectedBlockRect.ToRegionRect(world.WorldMetrics);
        // Region selection is coarse: any region inside the region rectangle that covers the
        // selected blocks is kept, and the request built below clips each region back to the exact
        // selected blocks.
        IEnumerable<RegionPoint> selectedRegions = regions.Where(r => selectedRegionRect.Contains(r));

        ParsedExpression blockExpression =
            ExpressionParser.Parse(Options.BlockExpression.AsMemory(), world.DefaultNamespace);

        // A destination file is created or truncated. Standard output gets AutoFlush so lines
        // appear as they are found.
        using var output = Options.Destination != null
            ? new StreamWriter(new FileStream(Options.Destination, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            : new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };

        // A count of one lets only one match callback write to output at a time, so lines from
        // different regions never interleave.
        using var outputLock = new SemaphoreSlim(1);
        using ILevelEngine levelEngine =
            await LevelEngineFactory.CreateEngineAsync(world, Factory, new LevelEngineOptions(), logger, ctsToken)
                .ConfigureAwait(false);

        var chunkProcessorService =
            new RegionChunkProcessorService(dimension, world.Registry, world.WorldMetrics, Logger, null);

        var chunkProcessorRequests = new List<IRef<IChunkProcessorRequest>>();

        try
        {
            
            var tasksToWait = new List<Task>();

            if (Options.CsvHeader)
            {
                // Header columns use the uppercased enum names in CsvFields order, matching the
                // field order each row is written in below.
                output.WriteLine(string.Join(Options.CsvSeparator,
                    Options.CsvFields.Select(s => Enum.GetName(typeof(BlockFinderExportCsvField), s).ToUpper())));
            }

            // Total is the denominator for the progress log. With no selected regions, no request
            // is built and WhenAll below completes at once.
            var total = selectedRegions.Count();
            var progress = 0;
            foreach (RegionPoint region in selectedRegions)
            {
                ctsToken.ThrowIfCancellationRequested();

                // One completion source per region is resolved only by that region's completion
                // callback, which is what lets WhenAll wait for every region.
                var resultCompletion = new TaskCompletionSource();
                tasksToWait.Add(resultCompletion.Task);

                IRef<IChunkProcessorRequest> request =
                    RefCountable.Create<IChunkProcessorRequest>(new BlockFinderChunkProcessorRequest(
                        BlockRect.Intersect(region.ToBlockRect(world.WorldMetrics), selectedBlockRect),
                        world.Registry.BlockRegistry, levelEngine.BlockStateExpressionEvaluator,
                        blockExpression, world.WorldMetrics,
                        (r, state, x, z, y) =>
                        {
                            // The separator goes before every field except the first. For example,
                            // fields Block and X with ',' give "name,12".
                            bool first = true;
                            var sb = new System.Text.StringBuilder();
                            foreach (BlockFinderExportCsvField field in Options.CsvFields)
                            {
                                if (!first)
                                {
                                    sb.Append(Options.CsvSeparator);
                                }

                                first = false;

                                sb.Append(
                                    field switch
                                    {
                                        BlockFinderExportCsvField.Block => ((IHaveName)state.Block).Name,
                                        BlockFinderExportCsvField.State =>
                                            BlockStateHelper.GetPropertiesAsString(state, false),
                                        BlockFinderExportCsvField.X => x.ToString(System.Globalization
                                            .CultureInfo.InvariantCulture),
                                        BlockFinderExportCsvField.Z => z.ToString(System.Globalization
                                            .CultureInfo.InvariantCulture),
                                        BlockFinderExportCsvField.Y => y.ToString(System.Globalization
                                            .CultureInfo.InvariantCulture),
                                        _ => throw new ArgumentOutOfRangeException()
                                    });
                            }

                            // The row is fully built before taking the lock, so the lock is held
                            // only for the write.
                            outputLock.Wait();
                            try
                            {
                                output.WriteLine(sb);
                            }
                            finally
                            {
                                outputLock.Release();
                            }
                        },
                        async r =>
                        {
                            // Interlocked keeps the count exact when regions finish on different
                            // threads. For example, p = 3 and total = 8 logs 37.50%.
                            var p = Interlocked.Increment(ref progress);
                            Logger.Information("Processed {Progress}/{Total} regions ({Percentage:F2}%)",
                                p, total, p * 100.0 / total);
                            resultCompletion.SetResult();
                        },
                        CancellationToken.None)).Value;

                chunkProcessorRequests.Add(request);
            }

            // Requests are enqueued in one call after all of them are built.
            await chunkProcessorService.EnqueueAsync(chunkProcessorRequests).ConfigureAwait(false);

            await Task.WhenAll(tasksToWait).ConfigureAwait(false);
        }
        finally
        {
            if (chunkProcessorService != null)
            {
                // The processor service is disposed in finally, so it is released on cancellation
                // or failure as well.
                await chunkProcessorService.DisposeAsync();
            }
        }
    }
}
