/*
 * Names one model with an optional weight, uvlock flag and X, Y and Z values; any unset value
 * stays null.
 */
using System.Text.Json.Serialization;
#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackBlockStateVariant
{
    public int? Weight { get; set; }
    public string Model { get; set; }
    public bool? Uvlock { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public int? Z { get; set; }
}
