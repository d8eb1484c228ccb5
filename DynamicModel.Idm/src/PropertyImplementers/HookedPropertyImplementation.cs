using System;
using System.Reflection;
using System.Reflection.Emit;

namespace DynamicModel.Idm.PropertyImplementers {
    /// <summary>A property whose getter and setter call <see cref="GetterMethod"/> and <see cref="SetterMethod"/> of this instance.</summary>
    public class HookedPropertyImplementation : IPropertyImplementation {
        /// <summary>
        /// The value-type default is boxed once, so an unset int property reads 0. Unboxing null in
        /// the emitted getter would throw.
        /// </summary>
        private readonly object _defaultValue;
        private MethodInfo _onPropertyChangedMethod;

        public HookedPropertyImplementation(TypeBuilder typeBuilder, PropertyInfo interfaceProperty,
                                            Func<Type, bool, Type> implementationResolver) {
            TypeBuilder = typeBuilder;
            InterfaceProperty = interfaceProperty;
            _defaultValue = interfaceProperty.PropertyType.IsValueType ? Activator.CreateInstance(interfaceProperty.PropertyType) : null;
        }

        public TypeBuilder TypeBuilder { get; }
        public PropertyInfo InterfaceProperty { get; }
        /// <summary>
        /// A static field on the generated type holds this instance; the emitted accessors load it
        /// to call back here, giving one handler per property per type.
        /// </summary>
        public FieldBuilder HandlerInstanceFieldBuilder { get; private set; }

        public virtual void Implement() {
            HandlerInstanceFieldBuilder = TypeBuilder.DefineField("__" + InterfaceProperty.Name + "Handler", GetType(),
                                                                  FieldAttributes.Public | FieldAttributes.Static);
            // The value is stored boxed as object whatever the property type, and passed to the
            // hooks by ref.
            var valueField = TypeBuilder.DefineField("_" + InterfaceProperty.Name, typeof(object), FieldAttributes.Private);
            var property = TypeGenerationTools.DefineHookedProperty(TypeBuilder, InterfaceProperty.Name, InterfaceProperty.PropertyType,
                HandlerInstanceFieldBuilder, GetType().GetMethod(nameof(GetterMethod)), GetType().GetMethod(nameof(SetterMethod)),
                new FieldInfo[] { valueField }, new FieldInfo[] { valueField });
            SimplePropertyImplementer.CopyPropertyAttributes(InterfaceProperty, property);
        }

        /// <summary>
        /// Must run after the type is created. The notify method stays null when the type has
        /// neither notify method, and notifications are then skipped.
        /// </summary>
        public virtual void InitializeType(Type resultType, Func<Type, bool, Type> implementationResolver) {
            resultType.GetField(HandlerInstanceFieldBuilder.Name).SetValue(null, this);
            _onPropertyChangedMethod = TypeGenerationTools.GetOnPropertyChangedMethod(resultType);
        }

        public virtual object GetterMethod(object obj, string propertyName, ref object valueField) {
            return valueField ?? _defaultValue;
        }

        public virtual void SetterMethod(object obj, string propertyName, object value, ref object valueField) {
            // Uses value equality, so assigning an equal value raises nothing.
            if (Equals(valueField, value)) {
                return;
            }
            valueField = value;
            NotifyOfPropertyChange(obj, propertyName);
        }

        protected void NotifyOfPropertyChange(object obj, string propertyName) {
            _onPropertyChangedMethod?.Invoke(obj, new object[] { propertyName });
        }
    }
}
