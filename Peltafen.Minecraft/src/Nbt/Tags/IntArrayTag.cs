/*
 * Int array node that exposes the base class's Data as Value.
 */
namespace Peltafen.Minecraft.Nbt.Tags;

public class IntArrayTag : TagNodeIntArray
{
	public IntArrayTag(int[] data)
		: base(data)
	{
	}

	public int[] Value => Data;
}
