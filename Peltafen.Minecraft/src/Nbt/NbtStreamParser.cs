using Peltafen.Minecraft.Nbt.Parsers;

namespace Peltafen.Minecraft.Nbt;

/// <summary>
/// Binary NBT parser over a stream: reads the rest of the stream into memory and walks it as <see cref="BinaryNbtMemoryParser"/>.
/// </summary>
public class NbtStreamParser : BinaryNbtMemoryParser
{
	/// <summary>
	/// The whole rest of the stream is copied into memory. The parser keeps using that copy, so the
	/// input can be disposed afterwards.
	/// </summary>
	public void Reset(Stream input, BinaryNbtFormat format)
	{
		var buffer = new MemoryStream();
		input.CopyTo(buffer);
		Reset(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), format);
	}
}
