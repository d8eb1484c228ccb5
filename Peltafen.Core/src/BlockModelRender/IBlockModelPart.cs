/*
 * Describes one model part: texture name mappings, elements, optional UvLock, X, Y, Z and
 * AmbientOcclusion values, and a full-cube flag.
 */
namespace Peltafen.Core.BlockModelRender;

public interface IBlockModelPart
{
    IReadOnlyDictionary<string, string> Textures { get; }
    IReadOnlyList<IBlockModelElement> Elements { get; }

    bool? UvLock { get; }
    int? X { get; }
    int? Y { get; }
    int? Z { get; }
    bool? AmbientOcclusion { get; }
    bool IsFullCube { get; }
}
