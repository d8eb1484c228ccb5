/*
 * Exposes a block model as a read-only list of parts.
 */
namespace Peltafen.Core.BlockModelRender;

public interface IBlockModel
{
    IReadOnlyList<IBlockModelPart> Parts { get; }
}
