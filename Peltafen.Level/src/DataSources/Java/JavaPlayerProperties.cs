/*
 * Reads player location, view angle, ID and dimension from a Java-edition NBT compound, looking
 * the tags up again on every property access. Each getter returns null when its tag is missing or
 * has the wrong shape.
 */
using System;
using Peltafen.Level.Abstractions.DataSources;
using Peltafen.Minecraft.Geometry;
using Peltafen.Minecraft.Level;
using Peltafen.Minecraft.Nbt;

namespace Peltafen.Level.DataSources.Java
{
    public class JavaPlayerProperties : IPlayerProperties
    {
        public JavaPlayerProperties(TagNodeCompound nbt)
        {
            Nbt = nbt;
        }

        public TagNodeCompound Nbt { get; }

        public WorldPoint? Location
        {
            get
            {
                var listTag = Nbt.FindTag<TagNodeList>("Pos");
                if (listTag == null || listTag.Nodes.Count != 3) return null;

                // Pos holds three values; index 1 is skipped, so only elements 0 and 2 form the
                // point.
                return new WorldPoint(
                    listTag.Nodes[0].GetAsDouble(),
                    listTag.Nodes[2].GetAsDouble());
            }
        }

        public double? Rotation
        {
            get
            {
                var listTag = Nbt.FindTag<TagNodeList>("Rotation");
                if (listTag == null || listTag.Nodes.Count != 2) return null;

                // Only the first of the two rotation values is returned.
                return listTag.Nodes[0].GetAsDouble();
            }
        }

        public Guid? Id
        {
            get
            {
                var mostHigh = Nbt.GetAsLongDef("UUIDMost", null);
                var mostLow = Nbt.GetAsLongDef("UUIDLeast", null);

                // The four-int UUID array wins over the UUIDMost/UUIDLeast pair; each int becomes
                // eight hex digits, so four give the 32 digits Guid.Parse accepts.
                var id = Nbt.GetAsIntArrayDef("UUID", null);
                if (id is {Length: 4})
                    return Guid.Parse(
                        id[0].ToString("X8") +
                        id[1].ToString("X8") +
                        id[2].ToString("X8") +
                        id[3].ToString("X8"));

                if (!mostHigh.HasValue || !mostLow.HasValue)
                    return null;

                // Each 64-bit half becomes 16 hex digits, again 32 in total.
                return Guid.Parse(
                    mostHigh.Value.ToString("X16") +
                    mostLow.Value.ToString("X16"));
            }
        }

        public string? Dimension
        {
            get
            {
                var dimValue = Nbt.GetAsStringDef("Dimension", null);

                if (int.TryParse(dimValue, out var dimId))
                {
                    // may be a numeric value like 0 or -1
                    // convert to valid name
                    dimValue = Dimensions.NumberToId(dimId);
                }

                // Non-numeric values, and null when the tag is absent, pass through unchanged.
                return dimValue;
            }
        }
    }
}
