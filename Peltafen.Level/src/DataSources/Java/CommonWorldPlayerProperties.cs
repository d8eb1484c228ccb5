/*
 * Reads player data that both editions store the same way from a player's compound NBT tag. Each
 * property is computed again on every access and is not cached. Subclasses supply only the
 * dimension, because the two editions store it differently.
 */
using Peltafen.Geometry;
using Peltafen.Level.Abstractions;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Nbt.Extensions;
using Peltafen.Minecraft.Nbt.Tags;

namespace Peltafen.Level.DataSources.Java;

public abstract class CommonWorldPlayerProperties : IWorldPlayerProperties
{
    protected CommonWorldPlayerProperties(CompoundTag nbt)
    {
        Nbt = nbt;
    }

    public CompoundTag Nbt { get; }

    public WorldPoint3D? Location
    {
        get
        {
            var positionTag = Nbt.Find<ListTag>("Pos");
            // A Pos list with any count other than three yields no location, rather than a partial
            // point.
            if (positionTag == null || positionTag.Count != 3)
            {
                return null;
            }
            
            var x = positionTag[0].GetAsDouble();
            var y = positionTag[1].GetAsDouble();
            var z = positionTag[2].GetAsDouble();

            return new WorldPoint3D(x, y, z);
        }
    }

    public bool IsLocal { get; set; }

    public double? Rotation
    {
        get
        {
            var rotationTag = Nbt.Find<ListTag>("Rotation");
            if (rotationTag == null || rotationTag.Count != 2)
            {
                return null;
            }
            
            // Only the first of the two entries is returned.
            return rotationTag[0].GetAsDouble();
        }
    }

    public string? Name => null;

    public string? Id
    {
        get
        {
            var uuidMost = Nbt.Find("UUIDMost")?.GetAsLong();
            var uuidLeast = Nbt.Find("UUIDLeast")?.GetAsLong();
            var uuidTag = Nbt.Find("UUID")?.GetAsIntArray();
            // The four-int UUID form wins over the UUIDMost/UUIDLeast pair when both are present.
            // Each int prints as eight hex digits, and negatives print in two's complement, so
            // ints 1,2,3,-1 give 000000010000000200000003FFFFFFFF, which Guid.Parse accepts as 32
            // digits.
            if (uuidTag != null && uuidTag.Length == 4)
            {
                return Guid.Parse(uuidTag[0].ToString("X8") + uuidTag[1].ToString("X8") + uuidTag[2].ToString("X8") + uuidTag[3].ToString("X8")).ToString();
            }

            // With neither UUID form present the result is an empty string, not null.
            if (uuidMost == null || uuidLeast == null)
            {
                return string.Empty;
            }
                            
            // Each long prints as 16 hex digits, giving the same 32-digit form as the int-array
            // case.
            return Guid.Parse(uuidMost.Value.ToString("X16") + uuidLeast.Value.ToString("X16")).ToString();
        }
    }

    public abstract string? Dimension {get;}
}
