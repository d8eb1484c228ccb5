using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Indicates the generator should register a given class as an IViewFor[ViewModelType] that points to the given ViewModel.
/// </summary>
/// <typeparam name="T">The type of the view model. It must also derive from <see cref="IReactiveObject"/>.</typeparam>
/// <seealso cref="Attribute" />
[GeneratedCode("ReactiveUI.SourceGenerators.IViewForGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class IViewForAttribute<T> : Attribute
{
    /// <summary>
    /// Gets how to register the ViewModel and the View. The default is
    /// not to register them and instead create them when requested.
    /// </summary>
    /// <value>
    /// The registration type.
    /// </value>
    public SplatRegistrationType RegistrationType { get; init; }

    /// <summary>
    /// Gets how to register the ViewModel. The default is not
    /// to register them and instead make one when requested.
    /// </summary>
    /// <value>
    /// The registration type.
    /// </value>
    public SplatRegistrationType ViewModelRegistrationType { get; init; }
}
