using System;
using System.ComponentModel;
using System.Reflection;
using System.Reflection.Emit;

namespace DynamicModel.Idm.PropertyImplementers {
    /// <summary>Property holding another model entity; its changes are re-raised as "Property.Child".</summary>
    public class SimplePropagatingPropertyImplementer : IPropertyImplementer {
        public SimplePropagatingPropertyImplementer(ModelImplementer modelImplementer) {
            ModelImplementer = modelImplementer;
        }

        public ModelImplementer ModelImplementer { get; }

        /// <summary>
        /// Only interface-typed properties that resolve to a model type qualify, including types
        /// still being built, and only with propagation on.
        /// </summary>
        public bool CanImplementProperty(PropertyInfo interfaceProperty, Func<Type, bool, Type> implementationResolver) {
            return ModelImplementer.Options.UseNotificationPropagation && interfaceProperty.PropertyType.IsInterface &&
                   implementationResolver(interfaceProperty.PropertyType, false) != null;
        }

        public IPropertyImplementation ImplementProperty(TypeBuilder typeBuilder, PropertyInfo interfaceProperty,
                                                         Func<Type, bool, Type> implementationResolver) {
            var implementation = new SimplePropagatingPropertyImplementation(typeBuilder, interfaceProperty, implementationResolver);
            // Members are emitted at once; InitializeType is called later on the returned object.
            implementation.Implement();
            return implementation;
        }
    }

    public class SimplePropagatingPropertyImplementation : HookedPropertyImplementation {
        public SimplePropagatingPropertyImplementation(TypeBuilder typeBuilder, PropertyInfo interfaceProperty,
                                                       Func<Type, bool, Type> implementationResolver)
            : base(typeBuilder, interfaceProperty, implementationResolver) { }

        public override void Implement() {
            base.Implement();
            // SetterMethod finds this callback by the same name on the runtime type.
            TypeGenerationTools.BuildCallbackMethod(TypeBuilder, InterfaceProperty.Name + "OnPropertyChanged",
                                                    MethodAttributes.Public, HandlerInstanceFieldBuilder,
                                                    GetType().GetMethod(nameof(PropertyOnPropertyChanged)));
        }

        public override void SetterMethod(object obj, string propertyName, object value, ref object valueField) {
            // Returns before touching handlers, so reassigning an equal value leaves the
            // subscription on the current child.
            if (Equals(value, valueField)) {
                return;
            }
            var handlerMethod = obj.GetType().GetMethod(propertyName + "OnPropertyChanged");
            // Detach from the old child before replacing it, then attach to the new one.
            if (valueField is INotifyPropertyChanged) {
                TypeGenerationTools.RemoveEventHandler(valueField, "PropertyChanged", obj, handlerMethod);
            }
            base.SetterMethod(obj, propertyName, value, ref valueField);
            if (valueField is INotifyPropertyChanged) {
                TypeGenerationTools.AddEventHandler(valueField, "PropertyChanged", obj, handlerMethod);
            }
        }

        public void PropertyOnPropertyChanged(object obj, string methodName, object sender, PropertyChangedEventArgs args) {
            // Example: a Name change on the child stored in Customer raises "Customer.Name".
            NotifyOfPropertyChange(obj, InterfaceProperty.Name + "." + args.PropertyName);
        }
    }
}
