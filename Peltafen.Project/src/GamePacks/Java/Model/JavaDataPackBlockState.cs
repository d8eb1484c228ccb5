/*
 * Holds a block state definition as a list of variant groups or multipart entries; each list may
 * be null.
 */
using Peltafen.Core.Expressions;
using Peltafen.Core.Serialization;

#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackBlockState
{
    public List<JavaDataPackBlockStateVariants>? Variants { get; set; }
    public List<JavaDataPackBlockStatePart>? Multipart { get; set; }
}
