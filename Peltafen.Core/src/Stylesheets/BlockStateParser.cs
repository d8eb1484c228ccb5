/*
 * Splits a block-state string such as "stone[a:1,b:2]" into the block name before '[' and the
 * name:value pairs inside the brackets, turning each pair into a registry property and value.
 * Property names go through one rented byte buffer that Dispose returns to the shared allocator.
 */
using Microsoft.Extensions.Primitives;
using Peltafen.Allocation;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Registry.Blocks;

namespace Peltafen.Core.Stylesheets;

public class BlockStateParser : IDisposable
{
    public const int MaxPropNameLen = 256;
    private byte[]? _propNameBuffer;

    public BlockStateParser(IBlockRegistry blockRegistry)
    {
        BlockRegistry = blockRegistry;
        _propNameBuffer = Allocator<byte>.Shared.Rent(MaxPropNameLen);
    }

    public IBlockRegistry BlockRegistry { get; }

    /// <summary>
    /// Fills propsBuffer from index 0 and returns the name part, so the caller must size
    /// propsBuffer for every stored pair. A pair is dropped when the property gives a null value,
    /// so propCount can be lower than the number of pairs while hasProps stays true.
    /// </summary>
    public StringSegment Parse(
        string target,
        KeyValuePair<BlockProperty, BlockPropertyValue>[] propsBuffer,
        out bool hasProps,
        out int propCount)
    {
        propCount = 0;
        hasProps = false;

        var idxProps = target.IndexOf('[');
        if (idxProps < 0)
        {
            return target;
        }

        var idxPropsEnd = target.IndexOf(']', idxProps);
        if (idxPropsEnd < 0)
        {
            throw new ArgumentException("Invalid BlockState syntax: ']' is missing");
        }

        hasProps = true;
        for (var i = idxProps + 1; i < idxPropsEnd;)
        {
            var idxEnd = target.IndexOf(',', i);
            // end is the inclusive index of the pair's last character: for "stone[a:1]", idxProps
            // is 5, idxPropsEnd is 9, i is 6, end is 8 and ':' is at 7, giving name "a" and value
            // "1".
            var end = idxEnd < 0 ? idxPropsEnd - 1 : idxEnd - 1;

            var idxPropValue = target.IndexOf(':', i, end - i);
            if (idxPropValue < 0)
            {
                throw new ArgumentException("Invalid BlockState syntax: ':' is missing");
            }

            var name = new StringSegment(target, i, idxPropValue - i);
            var stringValueSeg = new StringSegment(target, idxPropValue + 1, end - idxPropValue);

            // The name is encoded to UTF-8 into the shared buffer, and the registry receives only
            // the first valueLen bytes of it.
            var valueLen = System.Text.Encoding.UTF8.GetBytes(name, _propNameBuffer);
            var prop = BlockRegistry.GetOrAddBlockProperty(_propNameBuffer!.AsMemory(0, valueLen));

            var value = prop.GetValue(stringValueSeg);

            if (value != null)
            {
                propsBuffer[propCount] = new KeyValuePair<BlockProperty, BlockPropertyValue>(prop, value);
                propCount++;
            }

            // Moves past the comma to the next pair, or to ']' to end the loop after the last
            // pair.
            i = idxEnd < 0 ? idxPropsEnd : idxEnd + 1;
        }

        return new StringSegment(target, 0, idxProps);
    }


    public void Dispose()
    {
        Allocator<byte>.Shared.Return(_propNameBuffer!);
        _propNameBuffer = null;
    }
}
