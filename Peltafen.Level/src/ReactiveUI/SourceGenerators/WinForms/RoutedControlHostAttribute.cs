using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators.WinForms;

/// <summary>
/// An attribute used by the source generation for <c>RoutedViewHost</c> implementations.
/// </summary>
/// <seealso cref="Attribute" />
[GeneratedCode("ReactiveUI.SourceGenerators.RoutedControlHostGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class RoutedControlHostAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RoutedControlHostAttribute"/> class.
    /// </summary>
    /// <param name="baseType">The implementing base-type.</param>
    public RoutedControlHostAttribute(string baseType)
    {
    }
}
