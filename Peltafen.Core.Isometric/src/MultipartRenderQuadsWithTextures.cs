/*
 * Groups textured model parts; disposing the group disposes every part in list order.
 */
namespace Peltafen.Core.Isometric;

public class MultipartRenderQuadsWithTextures : IDisposable
{
    public MultipartRenderQuadsWithTextures(IReadOnlyList<RenderQuadsWithTextures> parts)
    {
        Parts = parts;
    }

    public IReadOnlyList<RenderQuadsWithTextures> Parts { get; }

    public void Dispose()
    {
        foreach (var part in Parts)
        {
            part.Dispose();
        }
    }
}
