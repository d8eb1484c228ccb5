using System;

namespace DynamicModel.Idm.Exceptions;

/// <summary>
/// Raised when the resolved implementation type yields no instance for the requested interface.
/// </summary>
public class CannotCreateInstanceException : Exception
{
    public CannotCreateInstanceException(Type implementationType, Type interfaceType)
        : base($"Cannot create instance of {implementationType.FullName} for {interfaceType.FullName}")
    {
        ImplementationType = implementationType;
        InterfaceType = interfaceType;
    }

    public Type ImplementationType { get; }

    public Type InterfaceType { get; }
}
