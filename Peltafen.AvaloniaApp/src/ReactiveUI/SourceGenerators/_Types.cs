#pragma warning disable CA1716
namespace ReactiveUI.SourceGenerators;

// ReSharper disable once InconsistentNaming
internal enum SplatRegistrationType
{
    /// <summary>
    /// None is zero, so an unset value means None.
    /// </summary>
    None,
    LazySingleton,
    Constant,
    PerRequest
}

internal enum AccessModifier
{
    Public,
    Protected,
    Internal,
    Private,
    InternalProtected, // Protected Internal in C#
    PrivateProtected, // Private Protected in C#
    /// <summary>
    /// Init is not a C# access modifier; it names the init-only accessor.
    /// </summary>
    Init
}

internal enum InheritanceModifier
{
    None,
    Virtual,
    Override,
    New
}

/// <summary>
/// Mirrors AccessModifier, but has no Init member.
/// </summary>
internal enum PropertyAccessModifier
{
    Public,
    Protected,
    Internal,
    Private,
    InternalProtected,
    PrivateProtected
}
