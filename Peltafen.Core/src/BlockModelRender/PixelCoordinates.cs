/*
 * Holds three 16-bit coordinates, stored in X, Z, Y order.
 */
namespace Peltafen.Core.BlockModelRender;

public struct PixelCoordinates
{
    public short X;
    public short Z;
    public short Y;
}
