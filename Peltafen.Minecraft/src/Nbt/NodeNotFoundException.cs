/*
 * Thrown when an NBT path leads to no node; it keeps that path.
 */
namespace Peltafen.Minecraft.Nbt;

public class NodeNotFoundException : Exception
{
	public NodeNotFoundException(string path)
		: base($"NBT node \"{path}\" not found") => Path = path;

	public string Path { get; }
}
