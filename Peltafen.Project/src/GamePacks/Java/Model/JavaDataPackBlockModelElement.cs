/*
 * Describes one box of a block model by From and To coordinate arrays, with optional shade
 * direction override and rotation, plus face data.
 */
using Peltafen.Core.Isometric;

#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackBlockModelElement
{
    public double[] From { get; set; }
    public double[] To { get; set; }
    public Direction? ShadeDirectionOverride { get; set; }
    public JavaBlockModelElementRotation? Rotation { get; set; }
    public JavaBlockModelElementFaces Faces { get; set; }
}
