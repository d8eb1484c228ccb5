using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Indicates that this field should be created as a ReactiveCollection, based and created given the details in the attribute.
/// </summary>
/// <seealso cref="Attribute" />
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
internal sealed class ReactiveCollectionAttribute : Attribute
{
}
