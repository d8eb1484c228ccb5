using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators.WinForms;

/// <summary>
/// An attribute used by the source generation for <c>ViewModelControlHost</c> implementations.
/// </summary>
[GeneratedCode("ReactiveUI.SourceGenerators.ViewModelControlHostGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class ViewModelControlHostAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ViewModelControlHostAttribute"/> class.
    /// </summary>
    /// <param name="baseType">The implementing base-type.</param>
    public ViewModelControlHostAttribute(string baseType)
    {
    }
}
