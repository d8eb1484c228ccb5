using System;

namespace DynamicModel.Idm.Exceptions;

/// <summary>
/// Raised when an interface, or a collection type definition, has no known implementation.
/// </summary>
public class ImplementationNotFoundException : Exception
{
    public ImplementationNotFoundException(Type interfaceType)
        : base($"No implementation found for {interfaceType.FullName}")
    {
        InterfaceType = interfaceType;
    }

    public Type InterfaceType { get; }
}
