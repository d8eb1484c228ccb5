/*
 * Walks one block column of a chunk from the top down and returns runs of equal block states,
 * run-length style, through a reused TerrainDbBlock. ResetToChunk or the full constructor binds a
 * chunk and its air block. ResetToBlockPoint then picks the column and rewinds to just above MaxY.
 * Each MoveNext returns the next run. Sections are taken from the chunk's list by index, from the
 * end backwards, so the list is expected in ascending SectionY order. Heights with no section come
 * out as air. Each run also gets the light of the block just above it and, on request, a biome.
 */
using System.Buffers;
using System.Collections;
using System.Runtime.CompilerServices;
using Peltafen.Geometry;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Level.DataSources;

namespace Peltafen.Core.Tiles.Terrain.Db;

public class BlocksToTerrainDbConverter : IEnumerator<TerrainDbBlock>
{
    /// <summary>
    /// Column last chosen by ResetToBlockPoint; Reset rewinds to it.
    /// </summary>
    public BlockPoint CurrentBlockPoint;

    /// <summary>
    /// Section that supplied the last consumed block, and its index in the chunk's list. Both are
    /// committed only after a block joins the open run, so a run ended by a new state leaves them
    /// as they were before that block.
    /// </summary>
    private IWorldChunkSection? _currentSection;
    private int _currentSectionInx;
    /// <summary>
    /// MoveNext reads downward from _currentY - 1, so this holds one above the next block to read:
    /// MaxY + 1 after a rewind and MinY once the column is finished.
    /// </summary>
    private int _currentY;
    /// <summary>
    /// Column coordinates inside the chunk.
    /// </summary>
    private int _rx;
    private int _rz;

    private IBlockState _airBlock = null!;
    private IWorldChunk _worldChunk = null!;


    /// <summary>
    /// Flags for the current column; the _chunk pair below holds the defaults that
    /// ResetToBlockPoint falls back to when its overrides are null.
    /// </summary>
    private bool _includeBlockLight;
    private bool _includeBiomes;

    private bool _chunkIncludeBlockLight;
    private bool _chunkIncludeBiomes;

    private WorldMetrics _worldMetrics;

    private WorldType _worldType;

    /// <summary>
    /// One instance overwritten by every MoveNext; callers must copy any values they keep past the
    /// next call.
    /// </summary>
    public TerrainDbBlock                                          Current = new();
    object? IEnumerator.                                           Current => Current;
    TerrainDbBlock IEnumerator<TerrainDbBlock>.                    Current => Current;
    public int                                                     CurrentY  => _currentY;

    public BlocksToTerrainDbConverter()
    {
    }

    /// <summary>
    /// Stores only chunk-level defaults; ResetToBlockPoint must still be called before MoveNext so
    /// the column, start height and section index are set.
    /// </summary>
    public BlocksToTerrainDbConverter(IWorldChunk worldChunk, IBlockState airBlock, bool includeBlockLight, bool includeBiomes,
        WorldMetrics worldMetrics, WorldType worldType)
    {
        _chunkIncludeBlockLight = includeBlockLight;
        _chunkIncludeBiomes     = includeBiomes;
        _worldChunk             = worldChunk;
        _airBlock               = airBlock;
        _worldMetrics           = worldMetrics;
        _worldType              = worldType;
    }

    /// <summary>
    /// Drops the chunk and the air block and rewinds the position, but keeps the flags and metrics.
    /// After this, MoveNext and ResetToBlockPoint throw until a chunk is bound again.
    /// </summary>
    public void Flush()
    {
        _worldChunk     = null!;
        _airBlock       = null!;
        _currentSection = null;
        _currentSectionInx = 0;
        _currentY       = 0;
        _rx             = 0;
        _rz             = 0;

        ResetCurrent();
    }

    /// <summary>
    /// Points the enumerator at one column and rewinds it. Throws if no chunk is bound or the point
    /// lies outside the chunk. Null light or biome overrides fall back to the flags given with the
    /// chunk.
    /// </summary>
    public void ResetToBlockPoint(BlockPoint blockPoint, WorldMetrics worldMetrics, WorldType worldType, bool? includeLight = null, bool? includeBiomes = null)
    {
        _worldMetrics = worldMetrics;
        _worldType    = worldType;

        if (_worldChunk is null)
            throw new ArgumentNullException(nameof(_worldChunk));

        var chunkRect = _worldChunk.Location.ToBlockRect(_worldMetrics);

        if (!chunkRect.Contains(blockPoint))
            throw new ArgumentOutOfRangeException(nameof(blockPoint));

        _includeBlockLight = includeLight ?? _chunkIncludeBlockLight;
        _includeBiomes     = includeBiomes ?? _chunkIncludeBiomes;

        CurrentBlockPoint = blockPoint;
        var chunkRelative = CurrentBlockPoint.ToChunkRelative(_worldMetrics);
        _rx = chunkRelative.X;
        _rz = chunkRelative.Z;

        // Start one above the top, so the first step down lands on MaxY.
        _currentY = _worldChunk.MaxY + 1;

        // Index past the last section, so the first section boundary crossed loads the topmost
        // listed section.
        _currentSectionInx = _worldChunk.Sections.Count;
        _currentSection = null;

        ResetCurrent();
    }

    /// <summary>
    /// Rebinds this instance to another chunk; call ResetToBlockPoint afterwards to choose a
    /// column.
    /// </summary>
    public void ResetToChunk(IWorldChunk worldChunk, WorldMetrics worldMetrics, WorldType worldType, IBlockState airBlock, bool includeBlockLight,
        bool includeBiomes)
    {
        Flush();

        _chunkIncludeBlockLight = includeBlockLight;
        _chunkIncludeBiomes     = includeBiomes;

        _includeBlockLight = _chunkIncludeBlockLight;
        _includeBiomes     = _chunkIncludeBiomes;

        _worldMetrics = worldMetrics;
        _worldType    = worldType;
        _worldChunk   = worldChunk;
        _airBlock     = airBlock;
    }


    public void Dispose()
    {
    }

    /// <summary>
    /// Floor modulo keeps the result in 0..sectionSize-1 for negative Y. For example, -1 with size
    /// 16 gives 15, where -1 % 16 alone gives -1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetSectionRelativeBlockY(int blockY, int sectionSize)
    {
        if (blockY < 0)
            return ((blockY % sectionSize) + sectionSize) % sectionSize;

        return blockY % sectionSize;
    }

    /// <summary>
    /// Floor division for negative Y: -1 with size 16 gives (-1 - 16 + 1) / 16 = -1, and -17 gives
    /// -2. Plain division would round both toward zero.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int GetSectionY(int blockY, int sectionSize)
    {
        if (blockY < 0)
            return (blockY - sectionSize + 1) / sectionSize;

        return blockY / sectionSize;
    }

    /// <summary>
    /// Each loop step moves one block down. A block equal to the open run extends Count. A
    /// different block ends the run and leaves _currentY one above itself, so the next call reads
    /// it again and starts a new run with it.
    /// </summary>
    public bool MoveNext()
    {
        if (_worldChunk is null)
            throw new ArgumentNullException(nameof(_worldChunk));

        // A chunk without sections yields nothing.
        if (_worldChunk.Sections.Count == 0)
            return false;

        var minY   = _worldChunk.MinY;
        int currY  = _currentY;
        int sectionRelativeY = GetSectionRelativeBlockY(currY, _worldMetrics.BlocksPerSection);

        Current.BlockState = null;
        Current.Biome      = null;
        Current.Count      = 0;
        Current.Light      = 0;

        while (true)
        {
            currY--;
            sectionRelativeY--;

            // Past the bottom: _currentY becomes MinY, so the following call returns false at
            // once. The open run, if any, is returned now.
            if (currY < minY)
            {
                _currentY = currY + 1;
                return Current.BlockState.HasValue;
            }

            var currSectionInx = _currentSectionInx;
            var currSection    = _currentSection;

            int blockStateIndex;

            // Stepped below the current section; check whether the next listed section is the one
            // directly below.
            if (sectionRelativeY < 0)
            {
                sectionRelativeY = _worldMetrics.BlocksPerSection - 1;

                int sectionY = _worldChunk.Sections[_currentSectionInx - 1].SectionY;

                //If the section bit before the current go it (else fill remainder with air)
                if (sectionY == GetSectionY(currY, _worldMetrics.BlocksPerSection))
                {
                    currSectionInx--;
                    currSection = _worldChunk.Sections[currSectionInx];
                }
                else
                {
                    //Section boundary reached: terminate current merge
                    if (Current.BlockState is null)
                    {
                        Current.BlockState = _airBlock.Index;
                        // Air fills from currY down to just above the lower section's top. Example
                        // with 16 blocks per section: leaving section 4 at currY 63, with section
                        // 1 listed next, gives 63 + 1 - 32 = 32 air blocks (Y 32..63). currY then
                        // jumps to 32, so the next step lands on 31 and loads section 1.
                        Current.Count      = (short)(currY + 1 - (sectionY * _worldMetrics.BlocksPerSection + _worldMetrics.BlocksPerSection));
                        currY              = sectionY * _worldMetrics.BlocksPerSection + _worldMetrics.BlocksPerSection;
                        sectionRelativeY             = 0;
                        continue;
                    }
                    else if (Current.BlockState == _airBlock.Index)
                    {
                        // An open air run absorbs the gap the same way.
                        Current.Count += (short)(currY + 1 - (sectionY * _worldMetrics.BlocksPerSection + _worldMetrics.BlocksPerSection));
                        currY         =  sectionY * _worldMetrics.BlocksPerSection + _worldMetrics.BlocksPerSection;
                        sectionRelativeY        =  0;
                        continue;
                    }
                    else
                    {
                        // A non-air run ends at the gap. Setting _currentY = currY + 1 makes the
                        // next call restart at the gap and return it as air.
                        _currentY = currY + 1;

                        if (_includeBiomes)
                        {
                            if (currSection.HasBiomes)
                                Current.Biome = currSection.GetBiomeIndex(_rx, _rz, sectionRelativeY);
                            else
                                Current.Biome = _worldChunk.GetBiomeIndex(_rx, _rz, currY);
                        }


                        return true;
                    }
                }
            }

            // Blocks with no state in the section count as air.
            blockStateIndex = currSection.GetBlockStateIndex(_rx, _rz, sectionRelativeY) ?? _airBlock.Index;

            if (Current.BlockState is not null)
            {
                if (Current.BlockState != blockStateIndex)
                {
                    _currentY = currY + 1;
                    return true;
                }
            }

            // Committed only here, after the comparison above, so an ended run leaves the section
            // position untouched for the next call.
            _currentSectionInx = currSectionInx;
            _currentSection    = currSection;

            if (Current.BlockState is null)
            {
                //Start a new merge
                Current.BlockState = blockStateIndex;

                if (_includeBiomes)
                {
                    if (currSection.HasBiomes)
                        Current.Biome = currSection.GetBiomeIndex(_rx, _rz, sectionRelativeY);
                    else
                        Current.Biome = _worldChunk.GetBiomeIndex(_rx, _rz, currY);
                }

                Current.Count = 1;

                // Light is read once per run, from the block just above the run's top. That is the
                // same section one row up, or row 0 of the next listed section when the run starts
                // on a section's top row. If that section is not the one directly above, or there
                // is none, light is 0.
                if (_includeBlockLight)
                {
                    if (sectionRelativeY == _worldMetrics.BlocksPerSection - 1)
                    {
                        Current.Light = 0;

                        if (_currentSectionInx < _worldChunk.Sections.Count - 1)
                        {
                            var section = _worldChunk.Sections[_currentSectionInx + 1];

                            if (section.SectionY == currSection.SectionY + 1)
                                Current.Light = section?.GetBlockLight(_rx, _rz, 0) ?? 0;
                        }
                    }
                    else
                        Current.Light = currSection.GetBlockLight(_rx, _rz, sectionRelativeY + 1);
                }
            }
            else
            {
                //Continue current merge
                Current.Count++;
            }
        }
    }


    /// <summary>
    /// Rewinds to the last column with the chunk's default flags; any overrides passed earlier to
    /// ResetToBlockPoint are dropped.
    /// </summary>
    public void Reset()
    {
        ResetToBlockPoint(CurrentBlockPoint, _worldMetrics, _worldType);
    }

    private void ResetCurrent()
    {
        Current.Biome      = null;
        Current.Count      = 0;
        Current.BlockState = null;
        Current.Light      = 0;
    }
}
