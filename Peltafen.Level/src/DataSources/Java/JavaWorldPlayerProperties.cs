/*
 * Reads a Java player's dimension, converting a numeric value to a dimension id and passing a text
 * id through unchanged.
 */
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public class JavaWorldPlayerProperties(CompoundTag nbt) : CommonWorldPlayerProperties(nbt)
{
    public override string? Dimension
    {
        get
        {
            var dimension = Nbt.Find("Dimension")?.GetAsString();
            // int.TryParse returns false for null, so a missing tag yields null.
            if (int.TryParse(dimension, out var dimensionMc))
            {
                dimension = Dimensions.JavaNumberToId(dimensionMc);
            }
                            
            return dimension;
        }
    }
}
