/*
 * A model placed in a block state, with optional per-axis rotations and a UV lock flag; null means
 * unset.
 */
namespace Peltafen.Core.Isometric;

public class ModelReference
{
    public required Model Model { get; set; }

    public bool? UvLock { get; set; }

    public int? X { get; set; }
    public int? Y { get; set; }
    public int? Z { get; set; }
}
