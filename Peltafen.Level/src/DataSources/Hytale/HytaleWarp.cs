/*
 * Settable warp record (id, world, position, yaw, creator, creation text) filled by JSON
 * deserialization.
 */
namespace Peltafen.Level.DataSources.Hytale;

public class HytaleWarp
{
	public string Id { get; set; }
	public string World { get; set; }
	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }
	public double Yaw { get; set; }
	public string CreationDate { get; set; }
	public string Creator { get; set; }

}
