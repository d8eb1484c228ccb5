/*
 * Texture lookup for block states, where EnsureGenerated prepares them before GetBlockTexture
 * reads them.
 */
namespace Peltafen.Core.Textures;

public interface IBlockTextureProvider
{
    public IMultiTexture? GetBlockTexture(int blockState, int? biome);
    public Task EnsureGenerated(ReadOnlyMemory<int> blockStates);
} 
