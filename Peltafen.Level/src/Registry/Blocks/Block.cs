/*
 * Keeps one named block and all of its states, each filed under a key of property/value pairs, so
 * a state can be found from the properties that describe it. The name is split into namespace and
 * bare name once, at construction. AddBlockState stores a state and rejects a key that is already
 * present; TryGetBlockState and GetBlockStates read the states back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Peltafen.Level.Abstractions.BlockRegistry;

namespace Peltafen.Level.Registry.Blocks;

public class Block : IBlock
{
    private readonly ConcurrentDictionary<ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>>, IBlockState> _blockStates;
    private readonly string _nameOnly;
    private readonly string _namespaceOnly;

    public Block(string name)
    {
        Name = name;
        NamespaceParser.GetNameAndNamespace(Name, out _namespaceOnly, out _nameOnly);
        _blockStates = new ConcurrentDictionary<ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>>, IBlockState>(
            PropertyValuesComparer.Default);
    }

    public int BlockStateCount => _blockStates.Count;
    
    public int Index { get; set; }

    public string Name { get; }
    public ReadOnlySpan<char> NameOnly => _nameOnly;

    public ReadOnlySpan<char> NamespaceOnly => _namespaceOnly;

    public void AddBlockState(ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> blockStateKey, IBlockState blockState)
    {
        // ToArray copies the key before it is stored, so the stored key does not share memory with
        // the caller's buffer. TryGetBlockState looks up with the caller's memory as it is.
        if (!_blockStates.TryAdd(blockStateKey.ToArray(), blockState))
            throw new ArgumentException("Blockstate " + blockState.Block.Name + " was already added", nameof(blockState));
    }

    public bool TryGetBlockState(ReadOnlyMemory<KeyValuePair<BlockProperty, BlockPropertyValue>> blockStateKey, [MaybeNullWhen(false)] out IBlockState result)
    {
        return _blockStates.TryGetValue(blockStateKey, out result);
    }

    public System.Collections.Generic.ICollection<IBlockState> GetBlockStates()
    {
        return _blockStates.Values;
    }
}
