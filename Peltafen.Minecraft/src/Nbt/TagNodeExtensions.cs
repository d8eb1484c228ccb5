/*
 * Maps each tag type to its node class and creates blank nodes of that class.
 */
using System;
using System.Runtime.CompilerServices;

namespace Peltafen.Minecraft.Nbt;

public static class TagNodeExtensions
{
	public static TagNode CreateNode(TagType tagType)
	{
		// GetUninitializedObject runs no constructor, so every field of the new node keeps its
		// default value until the caller sets it; the exception fires only if the mapped class is
		// not a TagNode.
		return RuntimeHelpers.GetUninitializedObject(GetTagClass(tagType)) as TagNode
		    ?? throw new InvalidOperationException($"Error creating TagNode instance of type {tagType}");
	}

	/// <summary>
	/// Any value outside the thirteen listed cases, such as an undefined number cast to TagType,
	/// throws NotSupportedException.
	/// </summary>
	public static Type GetTagClass(TagType tagType)
		=> tagType switch
		   {
			   TagType.Byte => typeof(TagNodeByte),
			   TagType.ByteArray => typeof(TagNodeByteArray),
			   TagType.Compound => typeof(TagNodeCompound),
			   TagType.Double => typeof(TagNodeDouble),
			   TagType.Float => typeof(TagNodeFloat),
			   TagType.Int => typeof(TagNodeInt),
			   TagType.IntArray => typeof(TagNodeIntArray),
			   TagType.LongArray => typeof(TagNodeLongArray),
			   TagType.List => typeof(TagNodeList),
			   TagType.Long => typeof(TagNodeLong),
			   TagType.Short => typeof(TagNodeShort),
			   TagType.String => typeof(TagNodeString),
			   TagType.End => typeof(TagNodeEnd),
			   _ => throw new NotSupportedException($"Tag type {tagType} is not supported")
		   };
}
