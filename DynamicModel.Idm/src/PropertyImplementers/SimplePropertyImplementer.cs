using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;

namespace DynamicModel.Idm.PropertyImplementers {
    /// <summary>Plain field-backed property; raises the base type's property-changed method when <see cref="ModelImplementerOptions.UseNotification"/>.</summary>
    public class SimplePropertyImplementer : IPropertyImplementer {
        public SimplePropertyImplementer(ModelImplementer modelImplementer) {
            ModelImplementer = modelImplementer;
        }

        public ModelImplementer ModelImplementer { get; }

        /// <summary>
        /// Accepts every property, which makes it the catch-all default.
        /// </summary>
        public bool CanImplementProperty(PropertyInfo interfaceProperty, Func<Type, bool, Type> implementationResolver) {
            return true;
        }

        public IPropertyImplementation ImplementProperty(TypeBuilder typeBuilder, PropertyInfo interfaceProperty,
                                                         Func<Type, bool, Type> implementationResolver) {
            // The observable setter needs a public notify method taking a string on the base type.
            // Both forms store the value in a typed field, not boxed.
            var property = ModelImplementer.Options.UseNotification
                ? TypeGenerationTools.DefineObservableProperty(typeBuilder, interfaceProperty.Name, interfaceProperty.PropertyType)
                : TypeGenerationTools.DefineAutoProperty(typeBuilder, interfaceProperty.Name, interfaceProperty.PropertyType);
            CopyPropertyAttributes(interfaceProperty, property);
            // There is nothing to initialize; no handler instance is involved.
            return new Implementation();
        }

        /// <summary>Copies the interface property's attributes and marks the property a data member (the type is a data contract).</summary>
        public static void CopyPropertyAttributes(PropertyInfo interfaceProperty, PropertyBuilder property) {
            TypeGenerationTools.CopyAttributes(interfaceProperty, property);
            // An explicit DataMember was already copied, so a second one is only added when none
            // exists.
            if (!interfaceProperty.IsDefined(typeof(DataMemberAttribute))) {
                property.SetCustomAttribute(TypeGenerationTools.BuildCustomAttribute<DataMemberAttribute>());
            }
        }

        private sealed class Implementation : IPropertyImplementation {
            public void InitializeType(Type resultType, Func<Type, bool, Type> implementationResolver) { }
        }
    }
}
