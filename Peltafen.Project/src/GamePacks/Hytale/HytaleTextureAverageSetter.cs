/*
 * Derives a colour style for each Hytale block from a list of asset packs. GetStyles loads all
 * items, resolves each one through its Parent chain with GetMergedItem, asks GetColor for a tint
 * or for the average colour of the block's textures, and appends the styles to the caller's list.
 * Later packs take priority: their items replace earlier ones with the same id, and textures are
 * looked up from the last pack backwards.
 */
using System.Diagnostics.CodeAnalysis;
using DynamicModel.Idm;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Serilog;
using Peltafen.Common;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Project.GamePacks.Hytale.Model;

namespace Peltafen.Project.GamePacks.Hytale;

public static class HytaleTextureAverageSetter
{
    [SuppressMessage("ReSharper", "UnusedVariable")]
    public static async Task GetStyles(IReadOnlyList<IRef<HytaleAssetPack>> packs, HytalePackTextureSource textureSource,
        IFactory factory, IList<IStyle> textureAverageStyles,
        IList<IStylesheetTag> tags, ILogger logger)
    {
        var allItems = await GetItemsAsync(packs).ConfigureAwait(false);
        foreach (var item in allItems)
        {
            var blockId = item.Key;
            var blockInfo = GetMergedItem(item.Value, allItems);

            if (blockInfo.BlockType != null && textureAverageStyles != null)
            {
                // Water fluids skip texture averaging and use the "$water" marker with the water
                // tint. The selector drops "Fluid_" and appends "**", so "Fluid_Water" becomes
                // "Water**".
                if (blockId.StartsWith("Fluid_Water"))
                {
                    if (textureAverageStyles != null)
                        Add(blockId.Substring("Fluid_".Length) + "**", "$water", TextureTint.Water);
                }
                else
                {
                    var color = await GetColor(blockInfo, packs).ConfigureAwait(false);
                    var hex = color.Item1;

                    // Blocks with no tint and no texture names get a null colour and no style.
                    // Other fluids are renamed the same way water is.
                    if (textureAverageStyles != null && hex != null)
                    {
                        if (blockId.StartsWith("Fluid_"))
                            Add(blockId.Substring("Fluid_".Length) + "**", hex);
                        else
                            Add(blockId, hex);
                    }
                }
            }
        }

        return;

        void Add(string selector, string color, TextureTint? textureTint = null)
        {
            var style = factory.Create<IStyle>();
            style.Selector = selector;
            style.Color = color;
            style.TextureTint = textureTint;
            textureAverageStyles.Add(style);
        }
    }

    /// <summary>
    /// Starts from a fresh Item and fills it from the item itself, then from each ancestor in turn.
    /// Every merge uses ??=, so the nearest non-null value wins. Each Parent id must be a key in
    /// items, or the lookup throws.
    /// </summary>
    private static Item GetMergedItem(Item item, Dictionary<string, Item> items)
    {
        var mergedItem = new Item();
        MergeProps(mergedItem, item);
        var parent = item.Parent;
        while (parent != null)
        {
            var parentItem = items[parent];
            MergeProps(mergedItem, parentItem);
            parent = parentItem.Parent;
        }

        return mergedItem;

        void MergeProps(Item dest, Item src)
        {
            dest.Set ??= src.Set;
            dest.Icon ??= src.Icon;

            dest.BlockType ??= src.BlockType;
            // BlockType sub-fields are merged separately, so a child can set only its tint and
            // still inherit its textures.
            if (dest.BlockType != null && src.BlockType != null)
            {
                dest.BlockType.BiomeTint ??= src.BlockType.BiomeTint;
                dest.BlockType.BiomeTintUp ??= src.BlockType.BiomeTintUp;
                dest.BlockType.Material ??= src.BlockType.Material;
                dest.BlockType.ParticleColor ??= src.BlockType.ParticleColor;
                dest.BlockType.Tint ??= src.BlockType.Tint;
                dest.BlockType.Textures ??= src.BlockType.Textures;
                dest.BlockType.CustomModelTexture ??= src.BlockType.CustomModelTexture;
            }
        }
    }

    /// <summary>
    /// When an id appears in several packs, the item from the last pack wins.
    /// </summary>
    private static async Task<Dictionary<string, Item>> GetItemsAsync(IReadOnlyList<IRef<HytaleAssetPack>> packs)
    {
        var result = new Dictionary<string, Item>();
        foreach (var pack in packs)
        {
            foreach (var item in await pack.Item.GetItems().ConfigureAwait(false))
                result[item.Key] = item.Value;
        }

        return result;
    }

    /// <summary>
    /// Returns the colour and the first texture name. A positive biome tint, with the top face
    /// checked first, yields "$grass". Otherwise the first Tint entry is used. Textures are
    /// averaged only when neither applies.
    /// </summary>
    private static async Task<(string?, string?)> GetColor(Item item, IReadOnlyList<IRef<HytaleAssetPack>> packs)
    {
        var tint = item.BlockType!.BiomeTintUp ?? item.BlockType.BiomeTint;
        string tintHex = null;
        
        if (tint is > 0)
            tintHex = "$grass";
        else if (item.BlockType.Tint is { Length: > 0 })
            tintHex = item.BlockType.Tint[0];

        var textures = new List<string>();
        if (item.BlockType.Textures != null)
        {
            foreach (var texture in item.BlockType.Textures)
            {
                // Each entry gives one name, preferring the top face: Up, then UpDown, then All,
                // then Sides.
                var tex = texture.Up ?? texture.UpDown ?? texture.All ?? texture.Sides;
                if (tex != null) textures.Add(tex);
            }
        }
        else if (item.BlockType.CustomModelTexture != null)
        {
            // Custom model textures are used only when there is no Textures list.
            foreach (var texture in item.BlockType.CustomModelTexture)
            {
                var tex = texture.Texture;
                if (tex != null) textures.Add(tex);
            }
        }

        if (tintHex == null && textures.Count > 0)
        {
            var count = 0;
            double r = 0, g = 0, b = 0;

            foreach (var texture in textures)
            {
                var image=await GetTexture(texture, packs).ConfigureAwait(false);
                
                if (image != null)
                {
                    var pixels = new Rgba32[image.Width * image.Height];
                    image.CopyPixelDataTo(pixels);
                    foreach (var pixel in pixels)
                    {
                        // Pixels with alpha below 240 are skipped, so transparent areas do not
                        // skew the average.
                        if (pixel.A < 0xf0) continue;
                        count++;
                        r += pixel.R;
                        g += pixel.G;
                        b += pixel.B;
                    }
                }
            }
            
            // Averages over every counted pixel of all textures. For example, opaque pixels
            // (200,100,0) and (100,50,50) give (150,75,25). ToHex yields RRGGBBAA, so the first
            // six characters, "964B19", drop the alpha.
            var color = new Rgba32((byte)(r/count), (byte)(g/count), (byte)(b/count));
            tintHex = "#" + color.ToHex()[..6];
        }
        
        return (tintHex, textures.FirstOrDefault());
    }

    /// <summary>
    /// Searches the packs from last to first, so a texture in a later pack shadows one with the
    /// same name in an earlier pack. It returns null when no pack has the texture, and the caller
    /// then skips it.
    /// </summary>
    private static async Task<Image<Rgba32>> GetTexture(string textureName, IReadOnlyList<IRef<HytaleAssetPack>> packs)
    {
        foreach (var pack in packs.Reverse())
        {
            var texture=await pack.Item.GetTextureAsync(textureName).ConfigureAwait(false);
            if (texture != null) return texture;
        }

        return null;
    }
}
