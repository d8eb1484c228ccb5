/*
 * Maps each interface type to its implementing class, generated or configured.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace DynamicModel.Idm;

public class ModelImplementation
{
    public IDictionary<Type, Type> TypeImplementations { get; set; } = new Dictionary<Type, Type>();
}
