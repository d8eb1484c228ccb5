/*
 * A mutable model part whose concrete texture map and element list are also offered as read-only
 * interface views of the same collections.
 */
namespace Peltafen.Core.BlockModelRender;

public class RenderBlockModelPart : IBlockModelPart
{
    public Dictionary<string, string>? Textures { get; set; }
    public List<RenderBlockModelElement>? Elements { get; set; }

    IReadOnlyDictionary<string, string>? IBlockModelPart.Textures => Textures;
    IReadOnlyList<IBlockModelElement>? IBlockModelPart.Elements => Elements;
    public bool? UvLock { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public int? Z { get; set; }
    public bool? AmbientOcclusion { get; set; }
    public bool IsFullCube { get; set; }
}
