/*
 * Shared gatekeeper and factory for collection-like properties. CanImplementProperty accepts a
 * property only when auto-creation or notification propagation is enabled and its generic
 * definition passes a check against the subclass's CollectionInterfaceType. ImplementProperty
 * builds and emits a CollectionPropertyImplementation with the model implementer's options.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace DynamicModel.Idm.PropertyImplementers {
	public abstract class CollectionPropertyImplementerBase : IPropertyImplementer {
        public abstract Type CollectionInterfaceType { get; }
        public ModelImplementer ModelImplementer { get; }

        protected CollectionPropertyImplementerBase(ModelImplementer modelImplementer) {
        	ModelImplementer = modelImplementer;
        }

        public IPropertyImplementation ImplementProperty(TypeBuilder typeBuilder, PropertyInfo interfaceProperty,
                                                         Func<Type, bool, Type> implementationResolver) {
            var implementation = new CollectionPropertyImplementation(typeBuilder, interfaceProperty, implementationResolver, ModelImplementer.Options);
            implementation.Implement();
            return implementation;
        }

        public bool CanImplementProperty(PropertyInfo interfaceProperty, Func<Type, bool, Type> implementationResolver) {
            if (!ModelImplementer.Options.UseNotificationPropagation && !ModelImplementer.Options.AutoCreateCollections)
                return false;

            // Non-generic property types are rejected before GetGenericTypeDefinition, which
            // throws for them.
            return interfaceProperty.PropertyType.IsGenericType && CollectionInterfaceType.IsAssignableFrom(interfaceProperty.PropertyType.GetGenericTypeDefinition());
        }
    }

}
