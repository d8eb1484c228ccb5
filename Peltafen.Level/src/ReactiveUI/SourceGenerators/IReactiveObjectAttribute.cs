using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Indicates that the given class is fully implementing IReactiveObject. This allows for methods within this class to be
/// properly detected and correctly implemented.
/// </summary>
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveObjectGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
internal sealed class IReactiveObjectAttribute : Attribute
{
}
