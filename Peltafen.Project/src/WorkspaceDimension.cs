/*
 * Binds one world dimension to its workspace level and creates a region chunk processor service
 * for it, using the level's world registry and metrics. Disposal stops the processor before the
 * dimension. The workspace level itself is not disposed here.
 */
using DynamicModel.Idm;
using Serilog;
using Peltafen.Core.ChunkProcessor;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Project;

public sealed class WorkspaceDimension : IAsyncDisposable
{
    public IFactory Factory { get; }

    public WorkspaceDimension(
        WorkspaceLevel workspaceLevel,
        IWorldDimension worldDimension,
        ILogger logger,
        RegionChunkProcessorServiceOptions? chunkProcessorServiceOptions = null)
    {
        // Shares the level's factory rather than creating a new one.
        Factory = workspaceLevel.Factory;
        WorkspaceLevel = workspaceLevel;
        WorldDimension = worldDimension;
        ChunkProcessorService = new RegionChunkProcessorService(
            WorldDimension,
            WorkspaceLevel.World.Registry,
            WorkspaceLevel.World.WorldMetrics,
            logger,
            chunkProcessorServiceOptions);
    }

    public WorkspaceLevel WorkspaceLevel { get; }

    public IWorldDimension WorldDimension { get; }

    public IChunkProcessorService ChunkProcessorService { get; }

    /// <summary>
    /// The processor is built on WorldDimension, so it is disposed first and no longer works
    /// against a dimension that has already been disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await ChunkProcessorService
            .DisposeAsync()
            .ConfigureAwait(false);

        await WorldDimension
            .DisposeAsync()
            .ConfigureAwait(false);
    }
}
