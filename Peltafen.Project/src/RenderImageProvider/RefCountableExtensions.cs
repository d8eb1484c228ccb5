using Peltafen.Common;

namespace Peltafen.Project.RenderImageProvider;

/// <summary>The extension form of <see cref="RefCountable.CreateC{T}"/> the model providers call.</summary>
public static class RefCountableExtensions
{
    public static IRefC<T> CreateC<T>(this T item) where T : class, IDisposable => RefCountable.CreateC(item)!;
}
