/*
 * Copy clones the array and passes a null array through as null, so a copy of a non-null array has
 * its own storage. ToString gives only the type name.
 */
namespace Peltafen.Minecraft.Nbt;

public class TagNodeLongArray : TagNode
{
	public TagNodeLongArray(long[] data) => Data = data;

	public long[] Data { get; set; }

	public override TagNode Copy() => new TagNodeLongArray((long[])Data?.Clone());

	public override TagType GetTagType() => TagType.LongArray;

	public override string ToString() => Data.ToString();
}
