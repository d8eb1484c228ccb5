/*
 * One face of a block model element read from JSON; a set tintindex marks the face as tinted for
 * styling.
 */
using System.Text.Json.Serialization;

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaBlockElementModelFace
{
    public double[] Uv { get; set; }
    public string Texture { get; set; }

    [JsonPropertyName("tintindex")]
    public int? TintIndex { get; set; }

    public string Cullface { get; set; }
    public int? Rotation { get; set; }
}
