/*
 * Property bags that System.Text.Json fills from a Java block model's element data: per-face
 * texture mapping, the six face slots and element rotation. Every property is nullable, so keys
 * absent from the JSON stay null.
 */
using System.Text.Json.Serialization;

namespace Peltafen.Project.GamePacks.Java.Model;

public class BlockElementModelFace
{
    public double[]? Uv { get; set; }
    public string? Texture { get; set; }
    /// <summary>
    /// Binds the all-lowercase JSON key to this property.
    /// </summary>
    [JsonPropertyName("tintindex")]
    public int? TintIndex { get; set; }
    public string? Cullface { get; set; }
    public int? Rotation { get; set; }
}

public class BlockModelElementFaces
{
    public BlockElementModelFace? North { get; set; }
    public BlockElementModelFace? South { get; set; }
    public BlockElementModelFace? West { get; set; }
    public BlockElementModelFace? East { get; set; }
    public BlockElementModelFace? Up { get; set; }
    public BlockElementModelFace? Down { get; set; }
}

public class BlockModelElementRotation
{
    public double[]? Origin { get; set; }
    public string? Axis { get; set; }
    public double? Angle { get; set; }
    public bool? Rescale { get; set; }
}
