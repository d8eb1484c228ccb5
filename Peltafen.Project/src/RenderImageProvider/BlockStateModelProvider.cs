/*
 * Builds and caches, per block-state id, the model description that the block renderer consumes.
 * The base provider calls GenerateEntry, which resolves the id to a block state. Water and lava
 * get a built-in cuboid whose height follows the "level" property. Every other block reads its
 * definition from the last data pack that defines it, in either multipart or variants form. Each
 * path resolves model names through the model provider and loads referenced textures keyed by
 * resource name. GetItem hands out clones that the caller must dispose, while Dispose releases the
 * cached entries and every held reference.
 */
using System.Collections.Concurrent;
using Peltafen.Common;
using Peltafen.Common.AsyncProviders;
using Peltafen.Core.Expressions;
using Peltafen.Core.Isometric;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Project.GamePacks.Java.Model;

namespace Peltafen.Project.RenderImageProvider;

public class BlockStateModelProvider : AsyncFallbackProviderBase<IRefC<RandomVariants<BlockStateModel>>>, IBlockStateModelProvider, IDisposable
{
    private readonly IRef<IModelProvider> _modelProvider;
    private readonly IRef<JavaDataPack>[] _dataPacks;
    private readonly IBlockRegistry _blockRegistry;
    private readonly IBlockStateExpressionEvaluator _evaluator;
    private readonly IRef<ITextureWithMetadataSource> _textureSource;
    private bool _isDisposed;

    public override IRefC<RandomVariants<BlockStateModel>>? GetItem(int key)
    {
        // The clone is the caller's own reference; the cached original stays owned by the provider
        // until Dispose.
        return base.GetItem(key)?.Clone();
    }

    public BlockStateModelProvider(IRef<IModelProvider> modelProvider, IEnumerable<IRef<JavaDataPack>> dataPacks, IBlockRegistry blockRegistry, IBlockStateExpressionEvaluator evaluator, IRef<ITextureWithMetadataSource> textureSource)
    {
        _blockRegistry = blockRegistry;
        _evaluator = evaluator;
        _textureSource = textureSource.Clone();
        _modelProvider = modelProvider.Clone();
        // Pack order is preserved because GetBlockStateDef gives later packs precedence.
        _dataPacks = dataPacks.Select(e => e.Clone()).ToArray();

    }
    
    protected override async Task<IRefC<RandomVariants<BlockStateModel>>?> GenerateEntry(int key)
    {
        // An unknown id throws rather than producing a null entry.
        var blockState = _blockRegistry.GetBlockState(key) ?? throw new InvalidOperationException("Unknown blockstate");

        // Fluids are matched by name before any data-pack lookup, so pack definitions never apply
        // to them.
        if (blockState.Block.Name is "minecraft:water" or "minecraft:flowing_water")
        {
            return await CreateWaterModel(blockState).ConfigureAwait(false);
        }
        if (blockState.Block.Name is "minecraft:lava" or "minecraft:flowing_lava")
        {
            return await CreateLavaModel(blockState).ConfigureAwait(false);
        }

        var blockStateDef = GetBlockStateDef(blockState.Block.Name);
        if (blockStateDef == null)
        {
            return null;
        }

        // When a definition has both forms, multipart wins.
        if (blockStateDef.Multipart != null)
        {
            return await GetMultipartModelAsync(blockState, blockStateDef.Multipart).ConfigureAwait(false);
        }
        if (blockStateDef.Variants != null)
        {
            return await GetVariantsModelAsync(blockState, blockStateDef.Variants).ConfigureAwait(false);
        }

        return null;
    }

    private async Task<IRefC<RandomVariants<BlockStateModel>>?> GetMultipartModelAsync(IBlockState blockState, List<JavaDataPackBlockStatePart> blockStateDefParts)
    {
        var modelReferences = new List<ModelReference>();
        foreach (var part in blockStateDefParts)
        {
            // Every part with no condition or a matching condition is kept, and all of them are
            // merged into one model; the variants form instead picks one alternative.
            if (part.When is null || _evaluator.Match(part.When, blockState))
            {
                // Only the first entry of Apply is used for a part.
                var blockStateDefVariant = part.Apply?.First();
                if (blockStateDefVariant?.Model != null)
                {
                    var model = _modelProvider.Item.GetModel(blockStateDefVariant.Model);
                    // Model names the provider cannot resolve are skipped without error.
                    if (model != null)
                    {
                        var modelReference = new ModelReference
                        {
                            Model = model, 
                            X = blockStateDefVariant.X, 
                            Y = blockStateDefVariant.Y, 
                            Z = blockStateDefVariant.Z, 
                            UvLock = blockStateDefVariant.Uvlock
                        };
                        modelReferences.Add(modelReference);
                    }
                }
            }
        }

        // Keys are texture resource names, not the model's texture variables, so a texture shared
        // by several parts loads once; a value may be null.
        var textures = new Dictionary<string, IRef<ITextureWithMetadata>?>();
        foreach (var texture in modelReferences.SelectMany(x => x.Model.Textures ?? new Dictionary<string, string>()))
        {
            if (!textures.ContainsKey(texture.Value))
            {
                textures[texture.Value] = await GetTextureAsync(texture.Value).ConfigureAwait(false);
            }
        }

        var blockStateModel = new BlockStateModel
        {
            Parts = modelReferences.ToArray(),
            Textures = textures
        };

        // A single alternative with weight 1, so random selection always returns this merged
        // model.
        return new RandomVariants<BlockStateModel>(new RandomVariant<BlockStateModel>(blockStateModel, 1)).CreateC();
    }

    private async Task<IRefC<RandomVariants<BlockStateModel>>> CreateLavaModel(IBlockState blockState)
    {
        
        // A missing level property or a non-integer value counts as level 0.
        var level = _blockRegistry.FindBlockProperty("level");
        var height = level != null && blockState.Properties.ContainsKey(level) && int.TryParse(blockState.Properties[level].Name, out var levelNum) ? levelNum : 0;

        // Levels of 8 and above render as a full block, like level 0.
        if (height >= 8)
        {
            height = 0;
        }

        // Converts level to height on the 16-unit model scale: level 0 gives 16 (full cube), level
        // 3 gives 10, and level 7 gives 2.
        height = 16 - height * 2;
        var blockModel = new BlockStateModel
        {
            Parts = [new ModelReference
            {
                // Faces use "#all", which the model's texture map points at the lava texture; the
                // outer Textures map holds the loaded image under that resource name.
                Model = new Model
                {
                    IsFullCube = height == 16,
                    Elements =
                    [
                        // Surfaces
                        new ModelElement
                        {
                            From = new double[] { 0, 0, 0 },
                            To = new double[] { 16, height, 16 },
                            Faces = new ModelFaces
                            {
                                North = new ModelFace { Texture = "#all" },
                                South = new ModelFace { Texture = "#all" },
                                West = new ModelFace { Texture = "#all" },
                                East = new ModelFace { Texture = "#all" },
                                Up = new ModelFace { Texture = "#all" },
                                Down = new ModelFace { Texture = "#all" },
                            }
                        }
                    ],
                    Textures = new Dictionary<string, string>
                    {
                        { "all", "minecraft:block/lava_still" }
                    }
                }
            },],
            Textures = new Dictionary<string, IRef<ITextureWithMetadata>?>
            {
                {
                    "minecraft:block/lava_still",
                    await GetTextureAsync("minecraft:block/lava_still").ConfigureAwait(false)
                },

            }
        };
        return new RandomVariants<BlockStateModel>(blockModel).CreateC();
    }
    
    private async Task<IRefC<RandomVariants<BlockStateModel>>> CreateWaterModel(IBlockState blockState)
    {

        var level = _blockRegistry.FindBlockProperty("level");
        // Same level-to-height rule as lava: missing or unparsable counts as 0, 8 and above reset
        // to 0, and height is 16 minus twice the level.
        var height = level != null && blockState.Properties.ContainsKey(level) && int.TryParse(blockState.Properties[level].Name, out var levelNum) ? levelNum : 0;

        if (height >= 8)
        {
            height = 0;
        }

        height = 16 - height * 2;
        var blockModel = new BlockStateModel
        {
            Parts = [
                new ModelReference
                {
                    // Unlike lava, the model is flagged HasTintIndex and every face has TintIndex
                    // 0, marking water surfaces for tinting.
                    Model = new Model
                    {
                        IsFullCube = height == 16,
                        HasTintIndex = true,
                        Elements =
                        [
                            // Surfaces
                            new ModelElement
                            {
                                From = new double[] { 0, 0, 0 },
                                To = new double[] { 16, height, 16 },
                                Faces = new ModelFaces
                                {
                                    North = new ModelFace { Texture = "#all", TintIndex = 0 },
                                    South = new ModelFace { Texture = "#all", TintIndex = 0 },
                                    West = new ModelFace { Texture = "#all", TintIndex = 0 },
                                    East = new ModelFace { Texture = "#all", TintIndex = 0 },
                                    Up = new ModelFace { Texture = "#all", TintIndex = 0 },
                                    Down = new ModelFace { Texture = "#all", TintIndex = 0 },
                                }
                            }
                        ],
                        Textures = new Dictionary<string, string>
                        {
                            { "all", "minecraft:block/water_still" }
                        }
                    }
                },
            ],
            Textures = new Dictionary<string, IRef<ITextureWithMetadata>?>
            {
                {
                    "minecraft:block/water_still",
                    await GetTextureAsync("minecraft:block/water_still").ConfigureAwait(false)
                },
            }
        };
        return new RandomVariants<BlockStateModel>(blockModel).CreateC();
    }

    private async Task<IRefC<RandomVariants<BlockStateModel>>?> GetVariantsModelAsync(IBlockState blockState, List<JavaDataPackBlockStateVariants> variants)
    {
        // Takes the first entry with no condition or a matching one; if none matches, it falls
        // back to the first entry. First throws on an empty list.
        var variant = variants.FirstOrDefault(v => v.When == null || _evaluator.Match(v.When, blockState)) ?? variants.First();
        // Sized to every alternative; slots whose model is missing stay null and are dropped
        // below.
        var randomVariants = new RandomVariant<BlockStateModel>[variant.Variants.Count];
        
        for (var index = 0; index < variant.Variants.Count; index++)
        {
            var blockStateDefVariant = variant.Variants[index];
            if (blockStateDefVariant.Model != null)
            {
                var model = _modelProvider.Item.GetModel(blockStateDefVariant.Model);
                if (model != null)
                {
                    var textures = new Dictionary<string, IRef<ITextureWithMetadata>?>();
                    if (model.Textures != null)
                    {
                        foreach (var textureKvp in model.Textures)
                        {
                            // Keyed by resource name, so two variables naming the same texture
                            // share one entry.
                            textures[textureKvp.Value] = await GetTextureAsync(textureKvp.Value).ConfigureAwait(false);
                        }
                    }
                    var blockModel = new BlockStateModel
                    {
                        Parts = new[]{new ModelReference
                        {
                            X = blockStateDefVariant.X,
                            Y = blockStateDefVariant.Y,
                            Z = blockStateDefVariant.Z,
                            UvLock = blockStateDefVariant.Uvlock,
                            Model = model
                        }},
                        Textures = textures
                        
                    };
                    // An alternative without an explicit weight counts as weight 1.
                    randomVariants[index] = new RandomVariant<BlockStateModel>(blockModel, blockStateDefVariant.Weight ?? 1);
                }
            }
        }
        var foundVariants = randomVariants.Where(v => v != null).ToArray();
        // Returns null when no alternative resolved to a model, matching the missing-definition
        // case.
        if (foundVariants.Length == 0)
        {
            return null;
        }
        return new RandomVariants<BlockStateModel>(foundVariants).CreateC();
    }

    private Task<IRef<ITextureWithMetadata>?> GetTextureAsync(string textureName)
    {
        return _textureSource.Item.GetTextureImage(textureName);
    }



    public void Dispose()
    {
        _isDisposed = true;

        // Cached entries come from the base provider, and values may be null for blocks that
        // produced no model.
        foreach (var kvp in GetItems())
        {
            kvp.Value?.Dispose();
        }

        foreach (var dataPack in _dataPacks)
        {
            dataPack.Dispose();
        }

        _modelProvider.Dispose();
        _textureSource.Dispose();
    }

    private JavaDataPackBlockState? GetBlockStateDef(string blockName)
    {
        // Searched from the last pack backwards, so later packs override earlier ones: with packs
        // [base, custom] both defining a block, custom's definition is used.
        foreach (var dataPack in _dataPacks.Reverse())
        {
            if (dataPack.Item.BlockStates.TryGetValue(blockName, out var blockStateDef))
            {
                return blockStateDef;
            }
        }

        return null;
    }

}
