using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Marks a field for which a bindable derived list is generated.
/// </summary>
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
internal sealed class BindableDerivedListAttribute : Attribute
{
    /// <summary>
    /// Gets the access modifier for the derived list.
    /// </summary>
    public PropertyAccessModifier AccessModifier { get; init; }
}
