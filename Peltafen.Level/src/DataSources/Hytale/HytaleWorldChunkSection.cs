/*
 * Presents one 32×32×32 section of a Hytale chunk to the level reader, with block, fluid and light
 * values read straight from a HytaleSectionData. Instances come from a shared pool: Create takes
 * one and binds it to the data through Reset, and Dispose clears the data and returns the
 * instance. Block lookups decode a packed index, then map it through the palette map and the
 * palette, and fall back to fluids when the block resolves to 0. Light lookups walk two
 * byte-encoded trees, global and local, and keep the brightest 4-bit channel.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.ObjectPool;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.BitPackedArray;

namespace Peltafen.Level.DataSources.Hytale;

public class HytaleWorldChunkSection : IWorldChunkSection
{
    /// <summary>
    /// Shared across all threads; DefaultObjectPool keeps at most this many returned instances and
    /// lets any extras be collected.
    /// </summary>
    private static readonly ObjectPool<HytaleWorldChunkSection> Pool 
        = new DefaultObjectPool<HytaleWorldChunkSection>(new DefaultPooledObjectPolicy<HytaleWorldChunkSection>(),
            Environment.ProcessorCount * 64);

    /// <summary>
    /// Set to 1 by the first Dispose, so later calls do nothing; Reset sets it back to 0 so a
    /// reused pooled instance can be disposed again.
    /// </summary>
    private int _isDisposed;
    private HytaleSectionData _sectionData;
    public int SectionY { get; private set; }

    private int _bitsPerBlock;
    private int _bitsPerFluid;

    private IBitPackedArrayAccessor? _blockArrayAccessor;
    private IBitPackedArrayAccessor? _fluidArrayAccessor;

    public bool HasBiomes => false;

    public bool HasBlockPalette => true;

    /// <summary>
    /// The caller owns the result and must Dispose it. After that the same object may be handed out
    /// by a later Create, so it must not be touched again.
    /// </summary>
    public static HytaleWorldChunkSection Create(HytaleSectionData data)
    {
        var section = Pool.Get();
        section.Reset(data);
        return section;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
            return;
        // Dropping the data while the instance sits idle in the pool releases the section arrays.
        _sectionData = null;
        Pool.Return(this);
    }

    public Span<int> GetBlockPalette()
    {
        return _sectionData.BlockPalette.HasValue
            ? _sectionData.BlockPalette.Value.AsSpan()
            : Span<int>.Empty;
    }

    public int? GetBiomeIndex(int relX, int relZ, int relY)
    {
        return null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte GetLightChannel(short rawLight, int channel)
    {
        // Each channel is one nibble, at bit offset channel×4; for rawLight 0x1234, channel 1
        // gives (0x1234 >> 4) & 0xF = 3.
        return (byte) ((rawLight >> (channel << 2)) & 0xF);
    }

    public byte GetBlockLight(int relX, int relZ, int relY)
    {
        if (_sectionData.GlobalLight == null
            && _sectionData.LocalLight == null)
        {
            return 0;
        }

        // Five bits per axis, laid out Y, then Z, then X; relX 1, relZ 2, relY 3 gives 3072 + 64 +
        // 1 = 3137.
        var index = (relY << (5 + 5)) | (relZ << 5) | relX;

        var globalLight = 
            _sectionData.GlobalLight == null ? 
                (short) 0 : 
                GetTraverse(_sectionData.GlobalLight.Value.AsSpan(), index, 0, 0);
        
        var localLight = 
            _sectionData.LocalLight == null ? 
                (short) 0 : 
                GetTraverse(_sectionData.LocalLight.Value.AsSpan(), index, 0, 0);

        var maxSkyLight = 
            Math.Max(GetLightChannel(globalLight, 0), GetLightChannel(localLight, 0));
        var maxRedLight = 
            Math.Max(GetLightChannel(globalLight, 1), GetLightChannel(localLight, 1));
        var maxGreenLight = 
            Math.Max(GetLightChannel(globalLight, 2), GetLightChannel(localLight, 2));
        var maxBlueLight = 
            Math.Max(GetLightChannel(globalLight, 3), GetLightChannel(localLight, 3));

        // The result is the largest nibble across all four channels of both trees, so it stays in
        // 0–15.
        return (byte) (Math.Max(maxSkyLight, Math.Max(maxRedLight, Math.Max(maxGreenLight, maxBlueLight))) & 0xF);
    }

    /// <summary>
    /// Each node is 17 bytes: a mask byte followed by eight big-endian 16-bit entries. A set mask
    /// bit marks the entry as the pointer to a child node; a clear bit marks it as the value
    /// itself. Any out-of-range read is rethrown with the index, pointer and depth.
    /// </summary>
    private short GetTraverse(Span<byte> data, int index, int pointer, int depth)
    {
        int originalIndex = -1;
        int tmp = -1;
        try
        {
            var physicalPointer = pointer * 17;
            var mask = data[physicalPointer];
            // Depth grows by 3 per level, so bits 12–14 of the 15-bit index choose the child at
            // the root and bits 0–2 at depth 12. Node 2 with child 5 reads offset 34 + 1 + 10 =
            // 45.
            int childIndex = index >> (12 - depth) & 7;
            originalIndex = (childIndex << 1) + physicalPointer + 1;
            tmp = BinaryPrimitives.ReadUInt16BigEndian(data[originalIndex..]);
            
            return ((mask >> childIndex) & 1) == 1 ? 
                GetTraverse(data, index, tmp, depth + 3) : 
                (short) tmp;
        }
        catch (Exception e)
        {
            throw new InvalidDataException(
                "Failed with " + index + ", "+pointer+", "+depth+". Result: " + tmp + " from " + originalIndex, e);
        }
    }

    /// <summary>
    /// The block value is 0 when blocks have no width or an empty palette, and the packed value is
    /// 0 when BlockStates is absent.
    /// </summary>
    public int? GetBlockStateIndex(int relX, int relZ, int relY)
    {
        var paletteIndex = 0;
        var arrayIndex = (relY << (5 + 5)) | (relZ << 5) | relX;

        if (_bitsPerBlock != 0 && _sectionData.BlockPalette?.Count > 0)
        {
            var blockArrayValueIndex = 0;

            if (_sectionData.BlockStates != null)
            {
                switch (_sectionData.BitsPerBlock)
                {
                    case 4:
                        var value = _sectionData.BlockStates.Value[arrayIndex >> 1];
                        // Two entries share a byte, with the high nibble first: arrayIndex 5 reads
                        // byte 2 and takes its low nibble.
                        blockArrayValueIndex = (arrayIndex & 1) == 0 ? value >> 4 : value & 0xF;
                        break;
                    case 8:
                        blockArrayValueIndex = _sectionData.BlockStates.Value.AsSpan()[arrayIndex];
                        break;
                    case 16:
                        // Each entry is a big-endian 16-bit value starting at byte arrayIndex×2.
                        blockArrayValueIndex = BinaryPrimitives.ReadInt16BigEndian(_sectionData.BlockStates.Value.AsSpan(arrayIndex << 1)); 
                        break;
                }    
            }

            // The decoded value selects a palette slot through the map, and that slot gives the
            // state index.
            var palette = _sectionData.BlockPaletteMap.Value[blockArrayValueIndex];
            paletteIndex = _sectionData.BlockPalette.Value.Array[palette];
        }

        // Fluids are read only when the block lookup gave 0, so a nonzero block always takes
        // precedence over a fluid.
        if (paletteIndex == 0 && _bitsPerFluid != 0 && _sectionData.FluidPalette?.Count > 0)
        {
            var fluidArrayValueIndex = 0;

            if (_sectionData.Fluids != null)
            {
                switch (_sectionData.BitsPerFluid)
                {
                    case 4:
                        var value = _sectionData.Fluids.Value[arrayIndex >> 1];
                        fluidArrayValueIndex =  (arrayIndex & 1) == 0 ? value >> 4 : value & 0xF;
                        break;
                    case 8:
                        fluidArrayValueIndex =  _sectionData.Fluids.Value.AsSpan()[arrayIndex];
                        break;
                    case 16:
                        fluidArrayValueIndex = BinaryPrimitives.ReverseEndianness(
                            MemoryMarshal.Read<short>(
                                _sectionData.Fluids.Value.AsSpan(arrayIndex << 1))); 
                        break;
                }    
            }

            var palette = _sectionData.FluidPalette.Value.Array[_sectionData.FluidPaletteMap.Value[fluidArrayValueIndex]];
            return palette;
        }
    
        return paletteIndex;
    }

    public void GetDistinctBiomes(IBufferWriter<int> writer)
    {
    }

    /// <summary>
    /// Writes the block palette followed by the fluid palette. Nothing is written without a block
    /// palette, even if fluids exist.
    /// </summary>
    public void GetDistinctBlockStates(IBufferWriter<int> writer)
    {
        if (_sectionData.BlockPalette == null)
        {
            return;
        }
        writer.Write(_sectionData.BlockPalette.Value.AsSpan());
        
        if (_sectionData.FluidPalette != null)
        {
            writer.Write(_sectionData.FluidPalette.Value.AsSpan());
        }
    }

    private void Reset(HytaleSectionData data)
    {
        _sectionData = data;
        SectionY = _sectionData!.Y;
        _isDisposed = 0;
        _blockArrayAccessor = GetArrayAccessor(_sectionData.BitsPerBlock);
        _bitsPerBlock = _sectionData.BitsPerBlock;
        _fluidArrayAccessor = GetArrayAccessor(_sectionData.BitsPerFluid);
        _bitsPerFluid = _sectionData.BitsPerFluid;
    }

    /// <summary>
    /// Only widths 0, 4, 8 and 16 are handled; any other width makes the switch expression throw,
    /// and so does Reset.
    /// </summary>
    private static IBitPackedArrayAccessor? GetArrayAccessor(int x)
        => x switch
        {
            0 => null,
            4 => BitPackedArrayAccessor.HytaleHalfByteAccessor,
            8 => BitPackedArrayAccessor.HytaleByteAccessor,
            16 => BitPackedArrayAccessor.HytaleShortAccessor,
        };
}
