/*
 * Collects interface types as entity definitions and copies them into a ModelDefinition when
 * built.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DynamicModel.Idm;

public class ModelDefinitionBuilder
{

    public ModelDefinitionBuilder()
    {
        TypeDefinitions = new List<EntityDefinition>();
    }


    public ICollection<EntityDefinition> TypeDefinitions { get; }


    public ModelDefinitionBuilder WithType<T>(Type type)
        where T : class
    {
        return WithType(typeof(T));
    }

    public ModelDefinitionBuilder WithType(Type type)
    {
        // Only interfaces are accepted, since each becomes the main interface of a generated
        // class.
        if (!type.IsInterface)
        {
            throw new InvalidOperationException($"Type {type} is not an interface");
        }
        var tp = new EntityDefinition(type);
        TypeDefinitions.Add(tp);
        return this;
    }

    public void Build(ModelDefinition modelDefinition)
    {
        // Build appends without clearing the target, so a second call adds every definition again.
        foreach (var definition in TypeDefinitions)
        {
            modelDefinition.EntityDefinitions.Add(definition);
        }
    }
}
