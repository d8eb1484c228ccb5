/*
 * Groups a required list of variants with an optional When expression parsed from properties.
 */
using Peltafen.Core.Expressions;
using Peltafen.Core.Serialization;

#pragma warning disable CS8618

namespace Peltafen.Project.GamePacks.Java.Model;

public class JavaDataPackBlockStateVariants
{
    public ParsedPropsExpression? When { get; set; }
    public required List<JavaDataPackBlockStateVariant> Variants { get; set; }
}
