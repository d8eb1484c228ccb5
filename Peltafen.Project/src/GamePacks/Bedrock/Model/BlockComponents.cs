/*
 * Optional per-face materials and a collision flag for a block, each null when not given.
 */
namespace Peltafen.Project.GamePacks.Bedrock.Model;

public class BlockComponents
{
    public MaterialInstances? MaterialInstances { get; set; }
    public bool? HasCollisionBox { get; set; }
}
