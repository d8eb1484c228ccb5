/*
 * Declares four named shadow map modes, Bitmask first with value zero.
 */
namespace Peltafen.Core.BlockModelRender;

public enum BlockModelShadowMapMode
{
    Bitmask,
    Alpha,
    Color,
    BlockLight
}
