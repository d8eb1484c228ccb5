/*
 * Turns a data pack's block states into stylesheet entries. For each block it resolves a model,
 * picks a texture from it, and fills whichever of the texture, average colour, tint and tag lists
 * the caller passed. GetModel looks models up across all packs, with later packs winning, and
 * GetModelTextureId uses it to climb to the first ancestor that declares textures.
 * GetDatapackStyles drives the walk and loads each texture image once through a per-call cache
 * keyed by texture id. The parent chain is walked a second time to collect model-type flags,
 * ambient occlusion and face tint indices, which decide the tint and tags.
 */
using Peltafen.Common;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Textures;
using Peltafen.Project.GamePacks.Java.Model;
using DynamicModel.Idm;
using SixLabors.ImageSharp.PixelFormats;
using Serilog;

namespace Peltafen.Project.GamePacks.Java;

public static class JavaTextureAverageSetter
{
    /// <summary>
    /// Climbs parents only while the current model has no textures, and stops early if a parent id
    /// resolves to nothing. It then prefers the "up" texture, then "top", then whichever value
    /// enumerates first.
    /// </summary>
    private static string GetModelTextureId(IReadOnlyList<IRef<JavaDataPack>> datapacks, JavaDataPackBlockModel blockModel)
    {
        while (blockModel.Textures == null && blockModel.Parent != null)
        {
            var parentModel = GetModel(datapacks, blockModel.Parent);
            if (parentModel == null)
                break;
            blockModel = parentModel;
        }

        var textureId =
            blockModel.Textures?.GetValueOrDefault("up") ??
            blockModel.Textures?.GetValueOrDefault("top") ??
            blockModel.Textures?.Values.FirstOrDefault();

        return textureId.WithDefaultNamespace();
    }

    public static JavaDataPackBlockModel GetModel(IReadOnlyList<IRef<JavaDataPack>> datapacks, string modelId)
    {
        modelId = modelId.WithDefaultNamespace();

        // Searches from the last pack backwards, so a model defined in several packs comes from
        // the latest one in the list; returns null if no pack has it.
        foreach (var datapack in datapacks.Reverse())
        {
            if (datapack.Item.Models.TryGetValue(modelId, out var result))
                return result;
        }

        return null;
    }

    /// <summary>
    /// Fills each output list that is non-null and skips the work for null ones; the logger only
    /// reports which pack is being processed.
    /// </summary>
    public static async Task GetDatapackStyles(
        IRef<JavaDataPack> datapack,
        IReadOnlyList<IRef<JavaDataPack>> datapacks,
        JavaDatapackTextureSource textureSource,
        IFactory factory,
        IList<IStyle> textureStyles,
        IList<IStyle> textureAverageStyles,
        IList<IStyle> textureTintStyles,
        IList<IStyle> colorTintStyles,
        IList<IStylesheetTag> tags,
        ILogger logger)
    {
        logger.Information("Generating styles from datapack '{Datapack}'", datapack.Item.Header.Id);
        // Per-call cache keyed by texture id. A null entry records a texture whose image could not
        // be loaded, so it is neither fetched again nor styled.
        var textureCache = new Dictionary<string, (Rgba32? Color, bool IsTintable)?>();

        void CreateTextureAverageStyle(Rgba32 color, string selector)
        {
            var textureAverageStyle = factory.Create<IStyle>();
            textureAverageStyle.Selector = selector;
            // ToHex yields RRGGBBAA, so keeping six characters drops alpha: ff8000ff becomes
            // #ff8000.
            textureAverageStyle.Color = "#" + color.ToHex()[..6];
            textureAverageStyles.Add(textureAverageStyle);
        }

        void CreateTextureStyle(string textureId, string selector, int? y = null)
        {
            var style = factory.Create<IStyle>();
            style.Selector = selector;
            textureStyles.Add(style);
        }

        foreach (var (blockName, blockState) in datapack.Item.BlockStates)
        {
            async Task ApplyBlockModel(string modelId, string selector, int? y)
            {
                modelId = modelId.WithDefaultNamespace();
                if (GetModel(datapacks, modelId) is not { } model)
                    return;

                if (GetModelTextureId(datapacks, model) is not { } textureId)
                    return;

                if (textureStyles != null)
                    CreateTextureStyle(textureId, selector, y);

                // The image is only loaded when a list that needs its colour, tintability or the
                // model flags was passed in.
                if (textureAverageStyles != null || textureTintStyles != null || colorTintStyles != null || tags != null)
                {
                    if (!textureCache.TryGetValue(textureId, out var textureInfo))
                    {
                        // The image is disposed at the end of this block, after its average colour
                        // and tintability are stored.
                        using var image = await textureSource.GetTextureImage(textureId).ConfigureAwait(false);
                        textureCache.Add(textureId, textureInfo = image is not { } imageRef ? null :
                            (imageRef.Item.GetAverageColor()?.ToRgba32(),
                            imageRef.Item.IsTintable()));
                    }

                    if (textureInfo is not { })
                        return;

                    if (textureAverageStyles != null && textureInfo?.Color is { } textureAverageColor)
                        CreateTextureAverageStyle(textureAverageColor, selector);

                    if (textureTintStyles != null || colorTintStyles != null || tags != null)
                    {
                        var leaves = false;
                        var cross = false;
                        var tintedCross = false;
                        var carpet = false;
                        var grass = false;
                        var flowerbed = false;
                        var water = false;
                        var textureHasAmbientOcclusion = true;
                        var textureIsTinted = false;

                        // Walks from the resolved model up through its parents. Flags accumulate
                        // with |=, so a match at any level counts, and modelId names the model at
                        // the current level.
                        var value = model;
                        while (value != null)
                        {
                            leaves |= modelId == "minecraft:block/leaves";
                            tintedCross |= modelId == "minecraft:block/tinted_cross";
                            grass |= modelId == "minecraft:block/grass_block";
                            cross |= modelId == "minecraft:block/cross";
                            carpet |= modelId == "minecraft:block/carpet";
                            flowerbed |= modelId.StartsWith("minecraft:block/flowerbed_");
                            water |= modelId == "minecraft:block/water";

                            // Only an explicit false turns ambient occlusion off; null leaves it
                            // on.
                            if (value.AmbientOcclusion == false)
                                textureHasAmbientOcclusion = false;

                            // An element with a tint index on Up, East, North, West or South marks
                            // the texture as tinted; Down is not checked.
                            textureIsTinted |= value.Elements?.Any(
                                x => x.Faces?.Up?.TintIndex is not null ||
                                     x.Faces?.East?.TintIndex is not null ||
                                     x.Faces?.North?.TintIndex is not null ||
                                     x.Faces?.West?.TintIndex is not null ||
                                     x.Faces?.South?.TintIndex is not null) ?? false;

                            if (value.Parent == null) break;
                            modelId = value.Parent.WithDefaultNamespace();
                            value = GetModel(datapacks, modelId);
                        }

                        leaves |= blockName.EndsWith("_leaves");

                        TextureTint? tint = null;

                        // Cross, tinted cross, flowerbed, carpet, or any level without ambient
                        // occlusion, earns the shadow tags.
                        var hasShadow = tintedCross || cross || flowerbed || !textureHasAmbientOcclusion || carpet;

                        // A tint needs a tintable texture, and tinted faces override water,
                        // choosing foliage for leaves and grass otherwise. Example: a tintable
                        // texture under a leaves ancestor with a tinted face yields Foliage.
                        if (textureInfo?.IsTintable ?? false)
                        {
                            if (water)
                                tint = TextureTint.Water;
                            if (textureIsTinted)
                                tint = leaves ? TextureTint.Foliage : TextureTint.Grass;
                        }

                        if (hasShadow && tags != null)
                        {
                            var tag = factory.Create<IStylesheetTag>();
                            tag.Selector = selector;
                            tag.Tags = "#nonblocking,#shadowless,#shadeless";
                            tags.Add(tag);
                        }

                        if (leaves && tags != null)
                        {
                            var tag = factory.Create<IStylesheetTag>();
                            tag.Selector = selector;
                            tag.Tags = "#leaves";
                            tags.Add(tag);
                        }

                        if (tint != null && textureTintStyles != null)
                        {
                            var style = factory.Create<IStyle>();
                            style.Selector = selector;
                            style.TextureTint = tint;
                            textureTintStyles.Add(style);
                        }

                        if (tint != null && colorTintStyles != null)
                        {
                            var style = factory.Create<IStyle>();
                            style.Selector = selector;
                            // A Water tint leaves both biome flags false.
                            style.UseBiomeGrassTint = tint == TextureTint.Grass;
                            style.UseBiomeFoliageTint = tint == TextureTint.Foliage;
                            colorTintStyles.Add(style);
                        }
                    }
                }
            }

            if (blockState.Multipart is { } multipart)
            {
                // Only the first part's first applied model is used, styled under the bare block
                // name.
                var firstVariant = multipart?.FirstOrDefault()?.Apply?[0];
                if (firstVariant?.Model != null)
                    await ApplyBlockModel(firstVariant.Model, blockName, null).ConfigureAwait(false);
            }
            else if (blockState.Variants is { } variants)
            {
                // The first variant with a model gets the bare block name even if it has
                // conditions, so the block has a default style. Later variants get property
                // selectors; for example, facing north and half top gives
                // stairs[facing:north,half:top].
                var useDefaultSelector = true;
                foreach (var variant in variants)
                {
                    if (variant.Variants.FirstOrDefault() is { Model : not null } blockVariant)
                    {
                        var selector = variant.When == null || useDefaultSelector 
                            ? blockName 
                            : $"{blockName}[{string.Join(',', variant.When.Properties.Select(p => $"{p.Key}:{p.Value}"))}]";
                        
                        await ApplyBlockModel(blockVariant.Model, selector, blockVariant.Y).ConfigureAwait(false);
                        useDefaultSelector = false;
                    }
                }
            }
        }
    }
}
