namespace Peltafen.Core.Isometric;

/// <summary>
/// Contient plusieurs sous-modèles isométriques.
/// </summary>
public class MultipartRenderQuads
{
    /// <summary>
    /// Keeps the caller's list as given, with no copy or null check.
    /// </summary>
    public MultipartRenderQuads(IReadOnlyList<RenderQuads> parts)
    {
        Parts = parts;
    }

    public IReadOnlyList<RenderQuads> Parts { get; }
}
