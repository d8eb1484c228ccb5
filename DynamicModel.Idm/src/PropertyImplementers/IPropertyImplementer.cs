using System;
using System.Reflection;
using System.Reflection.Emit;

namespace DynamicModel.Idm.PropertyImplementers {
    /// <summary>
    /// Decides whether it handles a property, and emits that property's members into the type being
    /// built.
    /// </summary>
    public interface IPropertyImplementer {
        bool CanImplementProperty(PropertyInfo interfaceProperty, Func<Type, bool, Type> implementationResolver);

        IPropertyImplementation ImplementProperty(TypeBuilder typeBuilder, PropertyInfo interfaceProperty,
                                                  Func<Type, bool, Type> implementationResolver);
    }
}
