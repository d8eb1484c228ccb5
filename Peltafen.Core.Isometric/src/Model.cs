/*
 * One block model's data: its texture variable map, box elements, optional occlusion flag, and
 * full-cube and tint markers.
 */
namespace Peltafen.Core.Isometric;

public class Model
{
    public Dictionary<string, string>? Textures { get; set; }
    public ModelElement[]? Elements { get; set; }
    /// <summary>
    /// Nullable, so an unset value stays distinct from false.
    /// </summary>
    public bool? AmbientOcclusion { get; set; }
    public bool IsFullCube { get; set; }
    public bool HasTintIndex { get; set; }
}
