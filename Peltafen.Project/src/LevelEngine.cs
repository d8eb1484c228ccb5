/*
 * Holds a level engine's dependencies: biome and block tag registries and associations, the
 * expression resolvers, evaluators and solver, optional datapack styles, tags and biome tints, and
 * the texture, model, image and icon providers used for rendering. Properties marked required must
 * be set in the object initializer, while the rest may be left unset. Every property is init-only,
 * so the set is fixed once the object is built.
 */
using System.Collections.Generic;
using Peltafen.Common;
using Peltafen.Core.Expressions;
using Peltafen.Core.Isometric;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Render.Terrain.StyleGenerator;
using Peltafen.Core.Textures;
using Peltafen.Core.Tags;
using Peltafen.Level.Abstractions.BiomeRegistry;

using ITextureWithMetadataSource = Peltafen.Core.Isometric.ITextureWithMetadataSource;

namespace Peltafen.Project;

public class LevelEngine : ILevelEngine
{
    public required LevelEngineOptions Options { get; init; }

    public required ITagAssociations<int> BiomeTagAssociations { get; init; }

    public required ITagRegistry BiomeTagRegistry { get; init; }

    public required BiomeExpressionResolver BiomeExpressionResolver { get; init; }

    public required BlockStateTagNameAssociations BlockStateTagNameAssociations { get; init; }

    public required BlockTagAssociations BlockTagAssociations { get; init; }

    public required ITagRegistry BlockTagRegistry { get; init; }

    public required BlockExpressionResolver BlockExpressionResolver { get; init; }

    public required IBlockStateExpressionEvaluator BlockStateExpressionEvaluator { get; init; }

    public required IBlockExpressionSolver BlockExpressionSolver { get; init; }

    public required IBiomeExpressionEvaluator BiomeExpressionEvaluator { get; init; }

    public IBiomeNumberMap? CubiomesIds { get; init; }

    public IRef<ITextureWithMetadataSource>? TextureSource { get; init; }

    public IReadOnlyList<IStyle>? DatapackTextureAverageStyles { get; init; }

    public IReadOnlyList<IStyle>? DatapackTintStyles { get; init; }

    public IReadOnlyList<IStylesheetTag>? DatapackTags { get; init; }

    public IReadOnlyDictionary<string, TerrainRendererBiomeTints>? DatapackBiomeTints { get; init; }

    public IBlockImageProvider BlockImageProvider { get; init; }

    public BlockStateQuadsProvider BlockStateQuadsProvider { get; init; }

    public IBlockStateParamsProvider IsometricParamsProvider { get; init; }

    public IRef<IBlockStateModelProvider>? BlockStateModelProvider { get; init; }

    public IBlockStateIconSource BlockIconSource { get; init; }

    /// <summary>
    /// Disposes only the two reference-wrapped members, TextureSource and BlockStateModelProvider,
    /// and skips either one when it is null; the other providers are not disposed here.
    /// </summary>
    public void Dispose()
    {
        TextureSource?.Dispose();
        BlockStateModelProvider?.Dispose();
    }
}
