/*
 * Produces the block models for a block state index. It first looks the state up in the block
 * registry. Water and lava get a generated box whose height follows their fluid level. Every other
 * block uses the blockstate definition from the last data pack that has one, and picks multipart
 * pieces or a variant group by testing their conditions against the state. Results come back as
 * already-completed tasks, and null is returned when no definition applies. The source keeps
 * cloned data pack references of its own and releases them in Dispose.
 */
using Peltafen.Common;
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.BlockModelRender;
using Peltafen.Core.Expressions;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;
using Peltafen.Project.GamePacks.Java.Model;
using Peltafen.Project.Render;

namespace Peltafen.Project.RenderImageProvider;

public class BlockModelSource : AsyncFallbackProviderBase<IBlockModel[]>, IBlockModelSource
{
    private readonly IReadOnlyList<IRef<JavaDataPack>> _dataPacks;
    private readonly IBlockRegistry _blockRegistry;
    private readonly IBlockStateExpressionEvaluator _evaluator;

    public BlockModelSource(IEnumerable<IRef<JavaDataPack>> dataPacks,
        IBlockStateExpressionEvaluator evaluator, IBlockRegistry blockRegistry)
    {
        _evaluator = evaluator;
        _blockRegistry = blockRegistry;
        // The cloned references are the ones read by the model lookups and disposed in Dispose, so
        // the caller's own references are left alone.
        _dataPacks = dataPacks.Select(e => e.Clone()).ToList();
    }

    public void Dispose()
    {
        // Releases only the clones taken in the constructor.
        foreach (var pack in _dataPacks) pack.Dispose();
    }

    protected override Task<IBlockModel[]?> GenerateEntry(int blockStateIndex)
    {
        var blockState = _blockRegistry.GetBlockState(blockStateIndex);

        // Special Case for water, since its rendered as fluid blocks and not a block model
        if (blockState.Block.Name is "minecraft:water" or "minecraft:flowing_water")
        {
            // If the registry has no "level" property, or this state lacks it, levelState stays
            // null, the parse below fails and the height starts at 0.
            var levelProperty = _blockRegistry.FindBlockProperty("level");
            var levelState = levelProperty is not null && blockState.Properties.ContainsKey(levelProperty)
                ? blockState.Properties[levelProperty].Name
                : default;
            var height = int.TryParse(levelState, out var levelParsed) ? levelParsed : 0;
            // Levels of 8 and above are treated like level 0, so they render at full height.
            if (height >= 8) height = 0;
            // Each level step lowers the top by 2 of the 16 units. For example, level 0 gives 16,
            // level 3 gives 10 and level 7 gives 2.
            height = 16 - (height * 2);

            return Task.FromResult<IBlockModel[]?>([
                new RenderBlockModel
                {
                    Parts = [
                        new RenderBlockModelPart
                        {
                            // Only a full-height fluid counts as a full cube: level 0, level 8 or
                            // higher, or a level that could not be parsed.
                            IsFullCube = height == 16,
                            Elements =
                            [
                                new RenderBlockModelElement
                                {
                                    // One box fills the block footprint up to the computed height.
                                    // All six faces use the "#all" texture key, mapped below to
                                    // the still water texture, with tint index 0.
                                    From = [0, 0, 0],
                                    To = [16, height, 16],
                                    Faces = new RenderBlockModelElementFaces
                                    {
                                        North = new RenderBlockModelElementFace { Texture = "#all", TintIndex = 0 },
                                        South = new RenderBlockModelElementFace { Texture = "#all", TintIndex = 0 },
                                        West = new RenderBlockModelElementFace { Texture = "#all", TintIndex = 0 },
                                        East = new RenderBlockModelElementFace { Texture = "#all", TintIndex = 0 },
                                        Up = new RenderBlockModelElementFace { Texture = "#all", TintIndex = 0 },
                                        Down = new RenderBlockModelElementFace { Texture = "#all", TintIndex = 0 },
                                    },
                                },
                            ],
                            Textures = new Dictionary<string, string>
                            {
                                { "all", "minecraft:block/water_still" },
                            },
                        },
                    ],
                },
            ]);
        }

        // Special Case for lava, since its rendered as fluid blocks and not a block model
        if (blockState.Block.Name is "minecraft:lava" or "minecraft:flowing_lava")
        {
            var levelProperty = _blockRegistry.FindBlockProperty("level");
            var levelState = levelProperty is not null && blockState.Properties.ContainsKey(levelProperty)
                ? blockState.Properties[levelProperty].Name
                : default;
            // Derives the height exactly as for water, so for example level 5 gives a top at 6.
            var height = int.TryParse(levelState, out var levelParsed) ? levelParsed : 0;
            if (height >= 8) height = 0;
            height = 16 - (height * 2);

            return Task.FromResult<IBlockModel[]?>([
                new RenderBlockModel
                {
                    Parts = [
                        new RenderBlockModelPart
                        {
                            IsFullCube = height == 16,
                            Elements =
                            [
                                new RenderBlockModelElement
                                {
                                    // Unlike the water faces, these lava faces set no TintIndex.
                                    From = [0, 0, 0],
                                    To = [16, height, 16],
                                    Faces = new RenderBlockModelElementFaces
                                    {
                                        North = new RenderBlockModelElementFace { Texture = "#all" },
                                        South = new RenderBlockModelElementFace { Texture = "#all" },
                                        West = new RenderBlockModelElementFace { Texture = "#all" },
                                        East = new RenderBlockModelElementFace { Texture = "#all" },
                                        Up = new RenderBlockModelElementFace { Texture = "#all" },
                                        Down = new RenderBlockModelElementFace { Texture = "#all" },
                                    },
                                },
                            ],
                            Textures = new Dictionary<string, string>
                            {
                                { "all", "minecraft:block/lava_still" },
                            },
                        },
                    ],
                },
            ]);
        }

        // All other blocks need a blockstate definition; if no data pack defines this block name,
        // null is returned.
        var stateDef = GetBlockStateDef(blockState.Block.Name);
        if (stateDef is null) return Task.FromResult<IBlockModel[]?>(null);

        // Multipart is checked before variants, so a definition that has both only uses its
        // multipart list.
        if (stateDef.Multipart is not null)
        {
            var results = new List<RenderBlockModelPart>();

            foreach (var part in stateDef.Multipart)
            {
                // Parts without a condition are always included, and conditional parts are kept
                // only when the evaluator matches them against this state.
                if (part.When is not null && !_evaluator.Match(part.When, blockState)) continue;

                // Only the first entry of Apply is used for each part.
                var apply = part.Apply[0];
                var renderpart = RenderBlockModelBuilder.GetRenderBlockModel(_dataPacks, apply.Model);

                // The rotation and uvlock of the apply entry are set on the part that the builder
                // returned.
                renderpart.X = apply.X;
                renderpart.Y = apply.Y;
                renderpart.UvLock = apply.Uvlock;

                results.Add(renderpart);
            }

            // Every matching part goes into a single combined model; if nothing matched, that
            // model has no parts.
            return Task.FromResult<IBlockModel[]?>([new RenderBlockModel { Parts = results }]);
        }

        if (stateDef.Variants is not null)
        {
            // Takes the first group whose condition is missing or matches this state; the order of
            // the groups decides ties.
            var variants = stateDef.Variants.FirstOrDefault(v => v.When is null || _evaluator.Match(v.When, blockState));

            // If no group matches, the first group is used as a fallback.
            if (variants is null) variants = stateDef.Variants.First();

            // Each entry in the chosen group becomes its own model with one part, so the array
            // holds one model per entry rather than one combined model.
            var models = new IBlockModel[variants.Variants.Count];

            for (var i = 0; i < variants.Variants.Count; i++)
            {
                var variant = variants.Variants[i];
                var renderpart = RenderBlockModelBuilder.GetRenderBlockModel(_dataPacks, variant.Model);

                renderpart.X = variant.X;
                renderpart.Y = variant.Y;
                renderpart.UvLock = variant.Uvlock;

                models[i] = new RenderBlockModel { Parts = [renderpart] };
            }

            return Task.FromResult<IBlockModel[]?>(models);
        }

        // A definition with neither multipart nor variants yields no model.
        return Task.FromResult<IBlockModel[]?>(null);
    }

    /// <summary>
    /// Searches the packs from last to first, so a later pack overrides an earlier one. For
    /// example, with packs [base, extra] that both define a block, the definition from extra is
    /// returned.
    /// </summary>
    private JavaDataPackBlockState? GetBlockStateDef(string blockName)
    {
        foreach (var pack in _dataPacks.Reverse())
        {
            if (pack.Item.BlockStates.TryGetValue(blockName, out var state))
            {
                return state;
            }
        }

        return null;
    }
}
