/*
 * Names the two projection kinds: axonometric and cabinet.
 */
namespace Peltafen.Core.BlockModelRender;

public enum IsometricProjectionKind
{
    Axonometric,
    Cabinet
}
