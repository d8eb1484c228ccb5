/*
 * Axis orders for block-state data; Yzx is the zero default.
 */
namespace Peltafen.Level.DataSources.Java.Flattened;

public enum BlockStateLayout
{
    Yzx = 0,
    Xzy = 1,
}
