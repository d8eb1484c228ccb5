/*
 * Holds a block model as an optional parent name, a string-to-string texture map, an ambient
 * occlusion flag and element list, all nullable.
 */
using System.Text.Json.Serialization;
using SixLabors.ImageSharp.PixelFormats;
#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackBlockModel
{
    public string? Parent { get; set; }
    public Dictionary<string, string>? Textures { get; set; }
    public bool? AmbientOcclusion { get; set; }
    public List<JavaDataPackBlockModelElement>? Elements { get; set; }
}
