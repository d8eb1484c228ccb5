/*
 * Block image set from which one image is picked by a requested size.
 */
namespace Peltafen.Core.Textures;

public interface IMultiBlockImage
{
    IBlockImage GetImage(int size);
}
