/*
 * Turns a column's top-down TerrainDbBlock runs into SliceBlock runs limited to the options'
 * MinY..MaxY window. Each run's state is first rewritten by per-state settings: replacement,
 * waterlogged as water, shadowless or shadeless as air, or filtered as air or water. Equal
 * neighbours are then merged, air above the first visible run is skipped, and underground status
 * and cave height are worked out. Reset binds a source and a start Y. Each MoveNext fills the
 * shared Current and moves CurrentY to just below it. A run that ended the merge is held in Next
 * for the following call.
 */
using System.Collections;
using Peltafen.Core.Tiles.Terrain.Db;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Core.Tiles.Terrain.Slice;

public class TerrainDbBlocksToSliceBlocksConverter : IEnumerator<SliceBlock>
{
    private ISliceGeneratorBlockStateSettingsProvider _sliceGeneratorBlockSettingsProvider;
    public  SliceBlock                                Current = new();
    public  SliceGeneratorOptions?                    Options;

    private IBlockState _airBlockState;
    private IBlockState _waterBlockState;

    /// <summary>
    /// Top-down run source. BlocksToTerrainDbConverter and GetBlocksRecycling both hand out one
    /// reused TerrainDbBlock instance.
    /// </summary>
    public IEnumerator<TerrainDbBlock> TerrainDbBlocks;

    private bool _skipShadowlessBlocks;
    private bool _waterloggedBlocksAsWater;
    private bool _skipShadelessBlocks;
    
    /// <summary>
    /// StartY is where Reset rewinds to. CurrentY is the Y just below the last returned run, where
    /// the next call begins.
    /// </summary>
    public short StartY;
    public short CurrentY;

    /// <summary>
    /// Look-ahead run that ended the previous merge. It is held by reference, which works because
    /// the source is not advanced again until Next has been consumed.
    /// </summary>
    public TerrainDbBlock? Next;

    public TerrainDbBlocksToSliceBlocksConverter()
    {
    }

    /// <summary>
    /// Shadeless, shadowless and waterlogged substitution are all off with this constructor.
    /// </summary>
    public TerrainDbBlocksToSliceBlocksConverter(ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
        SliceGeneratorOptions options, IBlockRegistry blockRegistry, IEnumerator<TerrainDbBlock> terrainDbBlocks,                 short startY)
    {
        Reset(sliceGeneratorBlockStateSettingsProvider, options, blockRegistry, terrainDbBlocks, startY, false, false);
    }


    object IEnumerator.          Current => Current;
    SliceBlock IEnumerator<SliceBlock>.Current => Current;

    private static void ResetSliceBlock(ref SliceBlock s)
    {
        s.BlockState = null;
        s.Biome = null;
        s.Count = 0;
        s.Light = 0;
        s.Depth = 0;
        s.CaveHeight = 0;
        s.IsUnderground = false;
        s.TopY = short.MinValue;
        s.Metadata = null;
    }

    public void Flush()
    {
        _sliceGeneratorBlockSettingsProvider = null;
        Options                              = null;
        _airBlockState                       = null!;
        _waterBlockState                     = null!;
        TerrainDbBlocks                      = null!;
        StartY                               = 0;
        CurrentY                             = 0;
        ResetSliceBlock(ref Current);
        Next = null;
    }

    public void Reset(ISliceGeneratorBlockStateSettingsProvider sliceGeneratorBlockStateSettingsProvider,
        SliceGeneratorOptions options, IBlockRegistry blockRegistry,                            IEnumerator<TerrainDbBlock> terrainDbBlocks,                                  short startY,
        bool skipShadelessBlocks, bool skipShadowlessBlocks, bool waterloggedBlocksAsWater = false)
    {
        _sliceGeneratorBlockSettingsProvider = sliceGeneratorBlockStateSettingsProvider;
        Options                = options;
        _airBlockState         = blockRegistry.Air;
        _waterBlockState       = blockRegistry.Water;
        TerrainDbBlocks        = terrainDbBlocks;
        StartY                 = startY;
        CurrentY               = startY;
        ResetSliceBlock(ref Current);
        Next = null;

        _skipShadelessBlocks = skipShadelessBlocks;
        _skipShadowlessBlocks = skipShadowlessBlocks;

        _waterloggedBlocksAsWater = waterloggedBlocksAsWater;
    }

    public void Dispose() => Flush();

    /// <summary>
    /// CurrentY = TopY - Count. For example, a run with TopY 64 and Count 5 covers 60..64, and the
    /// next call starts at 59.
    /// </summary>
    public bool MoveNext()
    {
        var r = GetSliceBlock();
        if (r)
            CurrentY = (short)(Current.TopY - Current.Count);
        return r;
    }

    /// <summary>
    /// Rewinds the source as well, so the runs start over from StartY with no pending Next.
    /// </summary>
    public void Reset()
    {
        TerrainDbBlocks?.Reset();
        CurrentY = StartY;
        ResetSliceBlock(ref Current);
        Next = null;
    }

    private bool GetSliceBlock()
    {
        if (TerrainDbBlocks == null)
            throw new InvalidOperationException("TerrainDbBlocks is null");

        if (Options is null)
            throw new InvalidOperationException("Options is null");

        // count starts at short.MaxValue and becomes a real cave height only once a roof run sets
        // isUg and resets it to 0. isMust is set by the x-ray rule and keeps hiding roof runs
        // until air is met.
        var options = Options.Value;

        var currY  = CurrentY;
        var count  = short.MaxValue;
        var isUg   = false;
        var isMust = false;

        ResetSliceBlock(ref Current);

        while (currY >= options.MinY)
        {
            TerrainDbBlock rBlock;

            if (Next != null)
            {
                rBlock = Next;
                Next = null;
            }
            else
            {
                if (!TerrainDbBlocks.MoveNext())
                    break;

                rBlock = TerrainDbBlocks.Current;
            }

            // A missing state counts as air.
            var blockStateIndex = rBlock.BlockState ?? _airBlockState.Index;
            var meta = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);

            if (meta.Replacement is not null) //Should be no nested Replacements
            {
                blockStateIndex = meta.Replacement.Index;
                meta            = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);
            }

            // Only the first matching rule in this chain applies, in this order of priority.
            if (_waterloggedBlocksAsWater && meta.IsWaterlogged)
            {
                blockStateIndex = _waterBlockState.Index;
                meta            = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);
            }
            else if (_skipShadowlessBlocks && meta.IsShadowless)
            {
                blockStateIndex = _airBlockState.Index;
                meta            = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);
            }
            else if (_skipShadelessBlocks && meta.IsShadeless) 
            {
                blockStateIndex = _airBlockState.Index;
                meta            = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);
            }
            else if (options.IsFilterEnabled && meta.IsFiltered)
            {
                //If filtered (and not merged) then air or water (if waterlogged)

                if (meta.IsWaterlogged)
                {
                    blockStateIndex = _waterBlockState.Index;
                    meta            = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);

                    //Water (could be set filtered) 
                    if (meta.IsFiltered)
                    {
                        blockStateIndex = _airBlockState.Index;
                        meta            = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);
                    }
                }
                else
                {
                    blockStateIndex = _airBlockState.Index;
                    meta            = _sliceGeneratorBlockSettingsProvider.GetBlockStateSettings(blockStateIndex);
                }
            }

            // A different state ends the merge. The run is saved as Next, not yet subtracted from
            // currY, and is processed first on the next call.
            if (Current.BlockState != null && Current.BlockState != blockStateIndex)
            {
                Next = rBlock;
                break;
            }

            
            var isAir = meta.BlockType is BlockType.Air;
            
            // isCaveBreaking (solid, unknown) and isCaveNonBlocking (those plus fluid) decide
            // which runs act as a cave roof in the checks below.
            var isCaveBreaking = meta.BlockType is BlockType.Solid or BlockType.Unknown;
            var isCaveNonBlocking = isCaveBreaking || meta.BlockType is BlockType.Fluid;
            var isWaterLogged = meta.IsWaterlogged;

            if (Current.BlockState is null)
            {
                // Air before any visible run is skipped; under a roof it adds to the cave height.
                if (isAir)
                {
                    isMust = false;
                    if (isUg)
                        count += rBlock.Count;
                    currY -= rBlock.Count;
                    continue;
                }

                // The run lies wholly above MaxY and is not shown. A blocking, fluid or
                // waterlogged run puts the column underground and restarts the cave height. A
                // plain non-blocking run under such a roof adds to it.
                if (currY - rBlock.Count + 1 > options.MaxY)
                {
                    if (isCaveNonBlocking || isWaterLogged)
                    {
                        isUg = true;
                        count = 0;
                    }

                    if (isUg && meta.BlockType == BlockType.NonBlocking && !isWaterLogged)
                        count += rBlock.Count;

                    currY -= rBlock.Count;
                    continue;
                }

                if (isCaveNonBlocking || isWaterLogged)
                {
                    // X-ray: a roof run that crosses MaxY, or starts exactly at MaxY while no cave
                    // height has been counted, is hidden. isMust then keeps hiding further
                    // blocking, fluid or waterlogged runs until air clears it, so the slice shows
                    // what lies beneath that roof.
                    if (options.UseUndergroundXRay)
                        if (
                            //Detect if GETS in UG under the limit in tiles bottom
                            (currY > options.MaxY && currY - rBlock.Count + 1 <= options.MaxY)
                            //Detect if IS in UG starting exactly in tile bottom
                            || (currY == options.MaxY && count == 0)
                        )
                        {
                            isUg = true;
                            count = 0;
                            isMust = true;
                        }

                    if (isMust)
                    {
                        currY -= rBlock.Count;
                        continue;
                    }
                }
            }


            var newBlockState = blockStateIndex;

            var newBiome = rBlock.Biome;
            var newLight = rBlock.Light;

            var newCount = rBlock.Count;


            // Clip the run's top to MaxY. Example: with MaxY 64, a run topped at 70 with Count 10
            // (Y 61..70) keeps 4 blocks, 61..64, and starts at 64.
            if (currY > options.MaxY)
            {
                newCount -= (short)(currY - options.MaxY);
                currY    =  options.MaxY;

                if (isCaveBreaking || isWaterLogged)
                {
                    isUg = true;
                    count = 0;
                }
            }

            // Clip the bottom to MinY: with MinY 0, a run topped at 3 with Count 10 keeps 4
            // blocks.
            if (currY - newCount + 1 < options.MinY)
            {
                newCount = (short)(currY - options.MinY + 1);
            }

            // Non-blocking, non-waterlogged blocks under a roof are open space and add to the cave
            // height.
            if (isUg && meta.BlockType == BlockType.NonBlocking && !isWaterLogged)
                count += newCount;

            // Biome, light, top and settings come from the first run; runs merged later only add
            // to Count.
            if (Current.BlockState is null)
            {
                //Start a new merge
                Current.BlockState = newBlockState;
                Current.Biome      = newBiome;
                Current.Light      = newLight;
                Current.TopY       = currY;
                Current.Metadata   = meta;
            }

            //Continue current merge
            Current.Count += newCount;
            // Depth counts the fluid blocks within the merged run.
            if (meta.BlockType == BlockType.Fluid)
                Current.Depth += newCount;

            currY -= newCount;
        }

        if (Current.BlockState is null)
            return false;

        // Without a roof, the cave height is short.MaxValue.
        Current.CaveHeight    = isUg ? count : short.MaxValue;
        Current.IsUnderground = isUg;

        return true;
    }
}
