/*
 * Reads a Bedrock player's dimension from the numeric DimensionId tag and maps that number to a
 * dimension id string. Every other property comes from the shared base.
 */
using Peltafen.Geometry;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public class BedrockWorldPlayerProperties(CompoundTag nbt) : CommonWorldPlayerProperties(nbt)
{
    public override string? Dimension => Nbt.Find("DimensionId")?.GetAsInt() is {} dimensionNumber
        ? Dimensions.BedrockNumberToId(dimensionNumber)
        : null;
}
