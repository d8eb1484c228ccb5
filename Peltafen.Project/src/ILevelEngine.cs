/*
 * Exposes the per-level services that rendering draws on: biome and block tag registries,
 * expression resolvers, evaluators and solver, texture and model sources, datapack styles, tags
 * and tints, and image, quad, parameter and icon providers. It is disposable. The nullable members
 * may be absent, so callers must check them.
 */
using SixLabors.ImageSharp;
using Peltafen.Common;
using Peltafen.Core;
using Peltafen.Core.Expressions;
using Peltafen.Core.Isometric;
using Peltafen.Core.Model.Stylesheets;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tags;
using Peltafen.Core.Textures;
using Peltafen.Level.Abstractions.BiomeRegistry;

using ITextureWithMetadataSource = Peltafen.Core.Isometric.ITextureWithMetadataSource;

namespace Peltafen.Project;

public interface ILevelEngine : IDisposable
{
    LevelEngineOptions Options { get; }

    IBiomeExpressionEvaluator? BiomeExpressionEvaluator { get; }
    ITagAssociations<int>? BiomeTagAssociations { get; }
    BiomeExpressionResolver? BiomeExpressionResolver { get; }
    ITagRegistry? BiomeTagRegistry { get; }
    /// <summary>
    /// The block-state tag associations and block tag associations are non-nullable and always
    /// present, unlike the tag registries and resolvers around them.
    /// </summary>
    BlockStateTagNameAssociations BlockStateTagNameAssociations { get; }
    public BlockTagAssociations BlockTagAssociations { get; }
    ITagRegistry? BlockTagRegistry { get; }
    BlockExpressionResolver? BlockExpressionResolver { get; }
    IBlockStateExpressionEvaluator? BlockStateExpressionEvaluator { get; }
    IBlockExpressionSolver? BlockExpressionSolver { get; }
    IBiomeNumberMap CubiomesIds { get; }
    /// <summary>
    /// The texture and block-state model sources are handed out as IRef wrappers rather than bare
    /// references, and either may be null.
    /// </summary>
    IRef<ITextureWithMetadataSource>? TextureSource { get; }
    IReadOnlyList<IStyle> DatapackTextureAverageStyles { get; }
    IReadOnlyList<IStyle> DatapackTintStyles { get; }
    IReadOnlyList<IStylesheetTag> DatapackTags { get; }
    /// <summary>
    /// Datapack biome tints, keyed by string name.
    /// </summary>
    IReadOnlyDictionary<string, TerrainRendererBiomeTints> DatapackBiomeTints { get; }
    IBlockImageProvider BlockImageProvider { get; }
    IRef<IBlockStateModelProvider>? BlockStateModelProvider { get; }
    BlockStateQuadsProvider BlockStateQuadsProvider { get; }
    IBlockStateParamsProvider IsometricParamsProvider { get; }
    IBlockStateIconSource BlockIconSource { get; }
}
