/*
 * Checks a raw type byte against the smallest and largest TagType values, which are computed once.
 * Values in gaps between members would still pass.
 */
using System;
using System.Linq;

namespace Peltafen.Minecraft.Nbt;

public static class TagTypeValidator
{
	public static int MinValue = Enum.GetValues(typeof(TagType)).Cast<int>().Min();

	public static int MaxValue = Enum.GetValues(typeof(TagType)).Cast<int>().Max();

	public static bool IsValid(byte tagType) => tagType >= MinValue && tagType <= MaxValue;
}
