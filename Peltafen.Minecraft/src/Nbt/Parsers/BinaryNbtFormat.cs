namespace Peltafen.Minecraft.Nbt.Parsers;

public enum BinaryNbtFormat
{
	/// <summary>Java edition: big-endian numbers</summary>
	Big,

	/// <summary>Bedrock edition files: little-endian numbers</summary>
	Little,

	/// <summary>Bedrock network: variable-length numbers</summary>
	NetworkLittleEndian,

	/// <summary>
	/// These aliases share values with Big and Little, so a switch cannot list both an alias and
	/// its original as separate cases.
	/// </summary>
	BinaryNbt = Big,
	Default = Big,
	LittleEndian = Little,
	Bedrock = Little
}
