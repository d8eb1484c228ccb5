/*
 * Splits a block Y into a 16-block section index and an offset within it, flooring negatives: Y=-1
 * gives section -1, offset 15.
 */
namespace Peltafen.Minecraft.Geometry;

public static class Section
{
    public static int GetSectionY(int blockY) =>
        blockY >= 0 ?
            blockY / 16 :
            (blockY - 15) / 16;

    public static int GetSectionRelativeBlockY(int blockY) =>
        blockY >= 0 ?
            blockY % 16 :
            ((blockY % 16) + 16) % 16;
}
