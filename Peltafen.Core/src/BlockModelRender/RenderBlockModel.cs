/*
 * Concrete IBlockModel whose parts list must be set when the object is initialised.
 */
namespace Peltafen.Core.BlockModelRender;

public class RenderBlockModel : IBlockModel
{
    public required IReadOnlyList<IBlockModelPart> Parts { get; set; }
}
