/*
 * Settings read by ModelImplementer: the parent class for definitions without a defined base,
 * extra interface-to-class mappings, a type name prefix and an optional shared module.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace DynamicModel.Idm;

public class ModelImplementerOptions
{
    public Type BaseType { get; set; } = typeof(object);
    public bool UseNotification { get; set; } = false;

    public bool UseNotificationPropagation { get; set; } = false;

    public IDictionary<Type, Type> CollectionImplementations { get; set; } = new Dictionary<Type, Type>();

    public string? ImplementationTypeNamePrefix { get; set; }

    public ModuleBuilder? ModuleBuilder { get; set; }

    public bool AutoCreateCollections { get; set; } = false;
}
