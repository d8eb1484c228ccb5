using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Indicates that this property should be created from a ObservableAsPropertyHelper, based on the details in the attribute.
/// </summary>
[GeneratedCode("ReactiveUI.SourceGenerators.ObservableAsPropertyGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
internal sealed class ObservableAsPropertyAttribute : Attribute
{
    /// <summary>
    /// Gets the name given to the property created. Assign this value in order to change the name.
    /// </summary>
    public string PropertyName { get; init; }

    /// <summary>
    /// Gets a value indicating whether the property is not marked as protected. This does not have an effect on correctly creating the property, but
    /// instead is useful in the cases where you need the property etc to be protected instead of public but the helpers don't give you that. This is useful
    /// for private/protected helpers on ViewModels.
    /// </summary>
    public bool UseProtected { get; init; }

    /// <summary>
    /// Gets a value indicating whether the generated property is read-only.
    /// </summary>
    public bool ReadOnly { get; init; } = true;

    /// <summary>
    /// Gets the inheritance.
    /// </summary>
    /// <value>
    /// The inheritance.
    /// </value>
    public InheritanceModifier Inheritance { get; init; }

    /// <summary>
    /// Gets the initial value of the observable.
    /// </summary>
    public string InitialValue { get; init; }
}
