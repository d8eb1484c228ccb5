/*
 * Picks one of four block images by size: 2, 4, 8 and 16 map to indices 0 to 3 in the order given,
 * and any other size throws ArgumentException.
 */
namespace Peltafen.Core.Textures;

public class MultiBlockImage : IMultiBlockImage
{
    private readonly IBlockImage[] _images;

    public MultiBlockImage(IEnumerable<IBlockImage> images)
    {
        // Images are expected in the order of 2,4,8,16
        _images = images.ToArray();
    }
    
    public IBlockImage GetImage(int size)
    {
        var index = size switch
        {
            2 => 0,
            4 => 1,
            8 => 2,
            16 => 3,
            _ => throw new ArgumentException()
        };

        return _images[index];
    }
}
