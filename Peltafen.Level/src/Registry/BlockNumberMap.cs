/*
 * Translates packed legacy block numbers into block states from the registry. The low 12 bits of a
 * packed value hold the block number and the top 4 bits hold the data value. Mappings are gathered
 * under a lock, and each add discards the cached 4096-entry array, so the next GetBlockState
 * rebuilds it lazily using double-checked locking. Unmapped numbers get an empty state named
 * "minecraft:<number>".
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Registry;

public class BlockNumberMap : IBlockNumberMap
{
    private BlockStateInfo?[]? _mappingArray;
    private readonly object _mappingArrayInitializationLock = new();
    private readonly Dictionary<int, string?> _blockNumberToNameMapping = [];
    /// <summary>
    /// Keyed by block name, which is the value side of the number map. Each array holds up to 16
    /// alternative state ids indexed by data value.
    /// </summary>
    private readonly Dictionary<string?, string?[]?> _blockDataToNameMapping = [];

    public BlockNumberMap(IBlockRegistry blockRegistry)
    {
        BlockRegistry = blockRegistry;
    }

    public IBlockRegistry BlockRegistry { get; }

    public IBlockState GetBlockState(ushort blockNumberAndData)
    {
        var mappingArray = _mappingArray;
        if (mappingArray == null)
        {
            lock (_mappingArrayInitializationLock)
            {
                _mappingArray ??= GenerateMappingArray();
                mappingArray = _mappingArray;
            }
        }

        // For example, 0x3023 splits into data 3 and block number 0x023, which is 35.
        var data = blockNumberAndData >> 12;
        blockNumberAndData &= 0b000_1111_1111_1111;

        var info = mappingArray[blockNumberAndData];

        if (info != null)
        {
            // The base state is returned when the block has no per-data table or its slot for this
            // data value is empty.
            if (info.Value.BlockStates == null || info.Value.BlockStates[data] == null)
            {
                return info.Value.BlockState!;
            }

            return info.Value.BlockStates[data]!;
        }

        // This entry is cached only in the current array, so any later add that forces a rebuild
        // drops it.
        var blockState = BlockRegistry.GetOrAddEmptyBlockState($"minecraft:{blockNumberAndData}");
        mappingArray[blockNumberAndData] = new BlockStateInfo {BlockState = blockState};

        return blockState;
    }

    public void AddBlockNumberMapping(IReadOnlyDictionary<int, string?> mapping)
    {
        lock (_mappingArrayInitializationLock)
        {
            foreach (var kv in mapping)
            {
                _blockNumberToNameMapping[kv.Key] = kv.Value;
            }

            _mappingArray = null;
        }
    }

    public void AddBlockDataMapping(IReadOnlyDictionary<(string BlockStateId, int Data), string?> mapping)
    {
        lock (_mappingArrayInitializationLock)
        {
            foreach (var kv in mapping)
            {
                if (!_blockDataToNameMapping.TryGetValue(kv.Key.BlockStateId, out var array))
                {
                    // Data must be 0 to 15, or the index throws. A later entry for the same name
                    // and data overwrites an earlier one.
                    array = new string[16];
                    _blockDataToNameMapping.Add(kv.Key.BlockStateId, array);
                }

                array![kv.Key.Data] = kv.Value;
            }

            _mappingArray = null;
        }
    }

    private BlockStateInfo?[] GenerateMappingArray()
    {
        var mappingArray = new BlockStateInfo?[4096];
        foreach (var blockNumberMapping in _blockNumberToNameMapping)
        {
            var blockState = BlockRegistry.GetOrAddEmptyBlockState(blockNumberMapping.Value);
            var info = new BlockStateInfo {BlockState = blockState};

            // Data tables are found by block name, not number, so one table serves every number
            // mapped to that name.
            if (_blockDataToNameMapping.TryGetValue(blockNumberMapping.Value, out var array))
            {
                var valueArray = new IBlockState[16];
                for (int i = 0; i < 16; i++)
                {
                    if (!string.IsNullOrEmpty(array![i]))
                    {
                        valueArray[i] = BlockRegistry.GetOrAddEmptyBlockState(array[i]!);
                    }
                }

                info.BlockStates = valueArray;
            }

            // Block numbers outside 0 to 4095 throw here during the rebuild.
            mappingArray[blockNumberMapping.Key] = info;
        }

        return mappingArray;
    }

    public struct BlockStateInfo
    {
        public IBlockState? BlockState;
        public IBlockState?[]? BlockStates;
    }
}
