/*
 * Holds one texture per size, ordered 2, 4, 8, 16. GetTexture(8) returns the third, and any other
 * size throws ArgumentException.
 */
namespace Peltafen.Core.Textures;

public class MultiTexture : IMultiTexture
{
    private readonly ITexture[] _textures;

    public MultiTexture(IEnumerable<ITexture> textures)
    {
        _textures = textures.ToArray();
    }

    public ITexture GetTexture(int size)
    {
        var i = size switch
        {
            2 => 0,
            4 => 1,
            8 => 2,
            16 => 3,
            _ => throw new ArgumentException()
        };

        return _textures[i];
    }
}
