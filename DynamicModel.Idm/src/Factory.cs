/*
 * Creates instances of generated types by looking up an interface in a shared ModelImplementation
 * map, closing generic mappings when the interface is a constructed generic.
 */
using System;
using DynamicModel.Idm.Exceptions;

namespace DynamicModel.Idm;

public class Factory : IFactory, IImplementationTypeResolver
{

    public Factory(
        ModelImplementation modelImplementation
    )
    {
        this.ModelImplementation = modelImplementation;
    }

    public ModelImplementation ModelImplementation { get; }

    public object Create(System.Type interfaceType)
    {
        // The throwing lookup means the result is never null here; a missing mapping surfaces as
        // ImplementationNotFoundException instead.
        Type implementationType = GetImplementationType(interfaceType, throwWhenNotFound: true)!;
        object result = Activator.CreateInstance(implementationType) ??
                        throw new CannotCreateInstanceException(implementationType, interfaceType);
        return result;
    }

    public TInterface Create<TInterface>()
    {
        return (TInterface)Create(typeof(TInterface));
    }

    public Type? GetImplementationType(Type interfaceType, bool throwWhenNotFound = false)
    {
        // For a constructed generic such as IList<int>, a mapping for the open definition IList<>
        // is closed with the same type arguments; an exact IList<int> mapping is tried only when
        // no open mapping exists.
        if (interfaceType.IsConstructedGenericType)
        {
            var definition = interfaceType.GetGenericTypeDefinition();
            if (this.ModelImplementation.TypeImplementations.TryGetValue(definition, out var genericTypeImplementation))
            {
                return genericTypeImplementation.MakeGenericType(interfaceType.GenericTypeArguments);
            }
        }

        if (this.ModelImplementation.TypeImplementations.TryGetValue(interfaceType, out var typeImplementation))
        {
            return typeImplementation;
        }
        if (throwWhenNotFound)
        {
            throw new ImplementationNotFoundException(interfaceType);
        }
        return null;
    }

    public Type? GetImplementationType<TInterface>(bool throwWhenNotFound = false)
    {
        return GetImplementationType(typeof(TInterface), throwWhenNotFound);
    }
}
