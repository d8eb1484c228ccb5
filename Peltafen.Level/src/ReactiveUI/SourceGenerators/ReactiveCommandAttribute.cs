using System.CodeDom.Compiler;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Indicates that this method should be created as a ReactiveCommand, based on the details in the attribute.
/// </summary>
[GeneratedCode("ReactiveUI.SourceGenerators.ReactiveCommandGenerator", "3.0.0.0")]
[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
internal sealed class ReactiveCommandAttribute : Attribute
{
    /// <summary>
    /// Gets the property that determines whether the CanExecute boolean checker for the command. Note, the signature of this should be
    /// `bool canExecute();` in a method, a field of type bool, or a property that gets a boolean.
    /// </summary>
    public string CanExecute { get; init; }

    /// <summary>
    /// Gets the scheduler that can be used for executing the command.
    /// </summary>
    public string OutputScheduler { get; init; }

    /// <summary>
    /// Gets a value indicating whether this <see cref="ReactiveCommandAttribute"/> is to be run in a background thread when RxApp.TaskPoolScheduler is available.
    /// If this is false, it will run on the thread that it is executed on.
    /// </summary>
    public bool RunInBackground { get; init; }

    /// <summary>
    /// Gets the access modifier for the command. Note this does not set whether it is a protected or public command for inheritance.
    /// </summary>
    public PropertyAccessModifier AccessModifier { get; init; }
}
