/*
 * Lists the units a coordinate can be given in: block, chunk or region.
 */
namespace Peltafen.AvaloniaApp.Screens.Level.Sidebar.Export;

public enum CoordinateType
{
    Block,
    Chunk,
    Region
}
