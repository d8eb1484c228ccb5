/*
 * Reads Hytale items and textures from a file storage. Items come from the JSON files under
 * Server/Item/Items and are keyed by file name without extension. Texture names are resolved under
 * the Common/ folder. The pack takes ownership of the storage reference and disposes it in
 * Dispose.
 */
using System.Text.Json;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Common.FileStorage;

namespace Peltafen.Project.GamePacks.Hytale.Model;

public class HytaleAssetPack : IDisposable
{
    private Common.IRef<IFileStorage> _fileStorage;

    public static async Task<HytaleAssetPack> OpenAsync(Common.IRef<IFileStorage> fileStorage, CancellationToken cancellationToken)
    {
        return new(fileStorage);
    }

    private HytaleAssetPack(IRef<IFileStorage> fileStorage)
    {
        _fileStorage = fileStorage;
    }

    public async Task<Dictionary<string, Item>> GetItems()
    {
        var items = new Dictionary<string, Item>();
        foreach (var file in _fileStorage.Item.GetFileNames("Server/Item/Items", "*.json"))
            items[Path.GetFileNameWithoutExtension(file)] = await GetItem(file).ConfigureAwait(false);
        return items;
    }

    public async Task<Image<Rgba32>?> GetTextureAsync(string textureName)
    {
        var bytes = await _fileStorage.Item.GetBytesAsync($"Common/{textureName}").ConfigureAwait(false);
        if (bytes == null) return null;
        // Decodes the bytes into an RGBA image. The method returns null when the storage has no
        // such file.
        return Image.Load<Rgba32>(bytes);
    }

    public bool HasTexture(string textureName)
    {
        return _fileStorage.Item.HasFile($"Common/{textureName}");
    }
    
    private async Task<Item> GetItem(string fileName)
    {
        var json = await _fileStorage.Item.GetStringAsync(fileName).ConfigureAwait(false);
        var item = JsonSerializer.Deserialize<Item>(json);
        // A JSON body of null deserializes to null, and this is reported as an
        // InvalidDataException that names the file.
        if (item == null)
            throw new InvalidDataException("Error deserializing json from " + fileName);
        return item;
    }

    public void Dispose()
    {
        _fileStorage.Dispose();
    }
}
