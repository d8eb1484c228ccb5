/*
 * Holds a quad's vertices with optional tint, texture and shade-direction override.
 */
namespace Peltafen.Core.Isometric;

public struct RenderQuad
{
    public Vertex[] Verts;
    public int? TintIndex;
    public int? TextureIndex;
    public Direction? ShadeDirectionOverride { get; set; }
}
