/*
 * Stores a folder path, but LoadTexture always yields a faulted task with NotSupportedException,
 * and nothing here adds names to TextureNames.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;


namespace Peltafen.Core.Textures;

public class FolderTextureSource : TextureSourceBase
{
    public FolderTextureSource(string path)
    {
        Path = path;
    }

    public string Path { get; }

    protected override Task<Image<Rgba32>> LoadTexture(string textureName)
    {
        return Task.FromException<Image<Rgba32>>(new NotSupportedException());
    }
    
}
