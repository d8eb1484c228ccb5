using System;

namespace DynamicModel.Idm;

/// <summary>
/// Maps a model interface to the type that implements it.
/// </summary>
public interface IImplementationTypeResolver
{
    Type? GetImplementationType(Type interfaceType, bool throwWhenNotFound = false);

    Type? GetImplementationType<TInterface>(bool throwWhenNotFound = false);
}
