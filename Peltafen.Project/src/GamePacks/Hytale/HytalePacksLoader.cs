/*
 * Builds texture styles and stylesheet tags for a Hytale world from the base assets archive plus,
 * optionally, enabled mod archives. Mods are found by scanning two folders for zip and jar files
 * whose manifest.json declares an asset pack, and those whose Id is in the world's enabled list
 * are opened as packs. The base pack and the mods, base first, go to HytaleTextureAverageSetter,
 * and the mod references are disposed once style generation ends.
 */
using DynamicModel.Idm;
using Serilog;
using Peltafen.Common;
using Peltafen.Common.FileStorage;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Level.DataSources.Hytale;
using Peltafen.Project.GamePacks.Hytale.Model;

namespace Peltafen.Project.GamePacks.Hytale;

public static class HytalePacksLoader
{
    /// <summary>
    /// Returns (null, null) when the reference to the base pack holds no value; otherwise both
    /// lists come from LoadHytaleTextureStyles.
    /// </summary>
    public static async Task<(List<IStyle>? TextureStyles, List<IStylesheetTag>? StyleTags)> LoadAsync(
        HytaleWorld world,
        string assetsZipFileName,
        IFactory factory,
        bool useDatapacks,
        bool useAverageColors,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        logger = logger.ForContext("SourceContext", "HytalePacksLoader");
        var packs = new List<IRef<HytaleAssetPack>>();
        if (useDatapacks)
        {
            var modList = await GetAvailableHytaleMods(world).ConfigureAwait(false);
            // A mod loads only if its Group:Name id is in the world's enabled list; if two
            // archives share an id, both are loaded.
            foreach (var m in modList.Where(m => world.EnabledMods.Contains(m.Id)))
            {
                var zip = RefCountable.Create<IFileStorage>(new ZipFileStorage(m.FileName));
                var pack = await HytaleAssetPack.OpenAsync(zip.Value, cancellationToken)
                    .ConfigureAwait(false);
                // Archives that do not open as a pack are skipped without any log entry.
                if (pack != null)
                    packs.Add(RefCountable.Create<HytaleAssetPack>(pack).Value);
            }
        }
        
        var assetZip = RefCountable.Create<IFileStorage>(new ZipFileStorage(assetsZipFileName));
        var assetPack = await HytaleAssetPack.OpenAsync(
                assetZip.Value,
                cancellationToken)
            .ConfigureAwait(false);
        using var vanillaPack = RefCountable.Create<HytaleAssetPack>(assetPack);
        if (!vanillaPack.HasValue)
            return (null, null);
        // Mod references are released whether style generation succeeds or throws; the base pack
        // is released by its using declaration.
        try
        {
            var (textureAverageStyles, tags) = await LoadHytaleTextureStyles(
                factory,
                vanillaPack.Value,
                packs,
                useAverageColors,
                logger,
                cancellationToken).ConfigureAwait(false);

            return (textureAverageStyles, tags);
        }
        finally
        {
            foreach (var p in packs)
            {
                p.Dispose();
            }
        }
    }

    private static async Task<List<AvailableHytaleMod>> GetAvailableHytaleMods(HytaleWorld world)
    {
        // Searches the world's own mods folder and a Mods folder two levels above the world root,
        // so a mod present in both is listed twice.
        var paths = new[]
        {
            Path.Combine(world.RootPath, "mods"),
            Path.Combine(world.RootPath, "..", "..", "Mods")
        };
        
        var result = new List<AvailableHytaleMod>();
        foreach (var path in paths)
        {
            result.AddRange(await GetAvailableHytaleMods(path, "*.zip").ConfigureAwait(false));
            result.AddRange(await GetAvailableHytaleMods(path, "*.jar").ConfigureAwait(false));
        }

        return result;
    }

    private static async Task<List<AvailableHytaleMod>> GetAvailableHytaleMods(
        string path,
        string pattern)
    {
        // A missing folder yields no mods rather than an exception.
        if (!Directory.Exists(path))
            return [];
        
        var result = new List<AvailableHytaleMod>();
        var files = Directory.EnumerateFiles(path, pattern);
        foreach (var f in files)
        {
            // Each archive is opened only long enough to read its manifest; the stored path lets
            // LoadAsync reopen it later.
            using var zipFileStorage = new ZipFileStorage(f);
            var manifestContents = await zipFileStorage.GetStringAsync("manifest.json")
                .ConfigureAwait(false);
            if(manifestContents == null)
                continue;
            var manifest = System.Text.Json.JsonSerializer.Deserialize<AvailableHytaleMod>(manifestContents);
            // Skips archives without a manifest and manifests that deserialize to null.
            if(manifest == null)
                continue;
            // A missing IncludesAssetPack flag counts as false, so such mods are skipped.
            if(manifest.IncludesAssetPack != true)
                continue;
            manifest.FileName = f;
            result.Add(manifest);
        }
        
        return result;
    }

    private static async Task<(List<IStyle>? TextureStyles, List<IStylesheetTag>? StyleTags)>
    LoadHytaleTextureStyles(
        IFactory factory,
        IRef<HytaleAssetPack> vanillaPack,
        IReadOnlyList<IRef<HytaleAssetPack>> mods,
        bool useAverageColors,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        logger.Information("Generating styles from mods");
        // Vanilla comes first and the mods after it, so a texture lookup prefers the last mod that
        // has the texture.
        using var textureSource = new HytalePackTextureSource(mods.Prepend(vanillaPack));
        var textureAverageStyles = new List<IStyle>();
        var tags = new List<IStylesheetTag>();
        // Passing null instead of the style list means no average-colour styles are collected, and
        // the returned list stays empty.
        await HytaleTextureAverageSetter.GetStyles(
            mods.Prepend(vanillaPack).ToList(),
            textureSource,
            factory,
            useAverageColors ? textureAverageStyles : null,
            tags,
            logger
        ).ConfigureAwait(false);
        
        return (textureAverageStyles, tags);
    }
}
