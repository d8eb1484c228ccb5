using DynamicModel.Idm;
using Peltafen.Level.Abstractions.DataSources;

namespace Peltafen.Project;

/// <summary>An open world and the factory its settings and stylesheets are made with; owns the world.</summary>
public sealed class WorkspaceLevel : IAsyncDisposable
{
    private WorkspaceLevel(IFactory factory, IWorld world)
    {
        Factory = factory;
        World = world;
    }

    public IFactory Factory { get; }

    public IWorld World { get; }

    public static Task<WorkspaceLevel> CreateAsync(IFactory factory, IWorld world, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new WorkspaceLevel(factory, world));
    }

    public ValueTask DisposeAsync() => World.DisposeAsync();
}
