/*
 * Returns the version of one texture scaled to a given pixel size.
 */
namespace Peltafen.Core.Textures;

public interface IMultiTexture
{
    public ITexture GetTexture(int size);
}
