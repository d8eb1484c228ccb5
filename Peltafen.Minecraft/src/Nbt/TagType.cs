/*
 * Tag kinds, numbered by the type byte found in binary NBT.
 */
namespace Peltafen.Minecraft.Nbt;

public enum TagType
{
	End = 0,
	Byte = 1,
	Short = 2,
	Int = 3,
	Long = 4,
	Float = 5,
	Double = 6,
	ByteArray = 7,
	String = 8,
	List = 9,
	Compound = 10,
	IntArray = 11,
	LongArray = 12
}
