/*
 * Copy clones the array, so the copy shares no storage. ToString gives the array's type name, not
 * its bytes.
 */
namespace Peltafen.Minecraft.Nbt;

public class TagNodeByteArray : TagNode
{
	public TagNodeByteArray(byte[] data) => Data = data;

	public byte[] Data { get; set; }

	public override TagNode Copy() => new TagNodeByteArray((byte[])Data.Clone());

	public override TagType GetTagType() => TagType.ByteArray;

	public override string ToString() => Data.ToString();
}
