using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Indicates that this field should be reactive, based on the details in the attribute.
/// </summary>
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
internal sealed class ReactiveAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ReactiveAttribute" /> class.
    /// </summary>
    /// <param name="alsoNotify">A list of also notifying properties.</param>
    public ReactiveAttribute(params string[] alsoNotify)
    {
        AlsoNotify = alsoNotify;
    }

    /// <summary>
    /// Gets the access modifier for the backing field. Note this does not set whether it is a protected or public field
    /// for inheritance.
    /// </summary>
    public AccessModifier SetModifier { get; init; }

    /// <summary>
    /// Gets value indicating whether this <see cref="ReactiveAttribute"/> supports inheritance. This must be set when implementing a class that
    /// does interfaces to support setting this method correctly. Note: any calls to
    /// SetAndRaise etc will also be overridden in the setter.
    /// </summary>
    public InheritanceModifier Inheritance { get; init; }

    /// <summary>
    /// Gets a value indicating whether the field also supports using the
    /// <see langword="required" /> keyword in the setter of the property.
    /// </summary>
    public bool UseRequired { get; init; }

    /// <summary>
    /// Gets also notify collection.
    /// </summary>
    /// <value>
    /// Also notify method names.
    /// </value>
    public string[] AlsoNotify { get; }
}
