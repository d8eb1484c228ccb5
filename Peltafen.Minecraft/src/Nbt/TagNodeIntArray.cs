/*
 * Copy clones the array and passes a null array through as null. ToString gives the type name, not
 * the values.
 */
namespace Peltafen.Minecraft.Nbt;

public class TagNodeIntArray : TagNode
{
	public TagNodeIntArray(int[] data) => Data = data;

	public int[] Data { get; set; }

	public override TagNode Copy() => new TagNodeIntArray((int[])Data?.Clone());

	public override TagType GetTagType() => TagType.IntArray;

	public override string ToString() => Data.ToString();
}
