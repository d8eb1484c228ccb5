/*
 * Contract for looking up block metadata by a block state index.
 */
using System.Threading.Tasks;

namespace Peltafen.Project.GamePacks.Java;

public interface IBlockMetaSource
{
    Task<DatapackBlockMeta> GetBlockMetaAsync(int blockStateIndex);
}
