/*
 * Lists the flat shading styles; the image source treats None, SunAligned and Realistic specially.
 */
namespace Peltafen.Core.Model.Workspaces;

public enum FlatShadingStyle
{
    None,
    Static,
    SunAligned,
    Realistic,
    FixedResolution
}
