using System;

namespace DynamicModel.Idm;

/// <summary>
/// Creates model objects from an interface type instead of a concrete class.
/// </summary>
public interface IFactory
{
    object Create(Type interfaceType);

    TInterface Create<TInterface>();
}
