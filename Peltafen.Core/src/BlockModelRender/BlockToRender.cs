/*
 * Bundles the render input for one block: block and water images with their tints, neighbor bit
 * maps, and water, occlusion and edge-light flags.
 */
using Peltafen.Core.BlockModelRender.ImageSource;

namespace Peltafen.Core.BlockModelRender;

public struct BlockToRender
{
    public BlockImageWithHitTest BlockImage;
    public ulong NeighborMap;
    public bool UseAmbientOcclusion;
    public uint Tint;
    public bool IsWater;
    public BlockImageWithHitTest WaterImage;
    public uint WaterTint;
    public bool UseTopEdgeLight;
    public ulong EdgeNeighborMap;
}
