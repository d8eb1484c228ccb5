/*
 * Reflection.Emit helpers that build property and method bodies on a TypeBuilder and wire events
 * at run time. Hooked properties get accessors that forward to an object's instance methods,
 * passing this, the property name, the value and references to backing fields. BuildCallbackMethod
 * emits methods that forward event arguments the same way, and AddEventHandler and
 * RemoveEventHandler later bind those methods as delegates. Observable properties store a field
 * and raise the base type's property-changed method when EqualityCompare reports a new value.
 * Attribute cloning copies custom attributes from reflected members onto builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace DynamicModel.Idm {
    public static class TypeGenerationTools {
        /// <summary>
        /// FamANDAssem (2) and Family (4) are values in the access mask; OR-ed together they give
        /// 6, which is Public. The accessors are also virtual and marked special-name as property
        /// accessors.
        /// </summary>
        public const MethodAttributes PropertyMethodAttributes = MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                                                 MethodAttributes.Virtual | MethodAttributes.HideBySig |
                                                                 MethodAttributes.SpecialName;

        private static MethodInfo _equalityCompareMethod;

        /// <summary>
        /// Resolved on first use and cached in _equalityCompareMethod; the open generic method is
        /// closed per property type when observable setters are emitted.
        /// </summary>
        private static MethodInfo EqualityCompareMethod =>
            _equalityCompareMethod ?? (_equalityCompareMethod = GetEqualityCompareMethod());

        /// <summary>
        /// The handler method is bound to obj as its target, so a delegate built the same way in
        /// RemoveEventHandler compares equal and removes this one.
        /// </summary>
        public static void AddEventHandler(object valueField, string eventName, object obj, MethodInfo eventHandlerMethod) {
            var field        = valueField.GetType().GetEvent(eventName);
            var eventHandler = Delegate.CreateDelegate(field.EventHandlerType, obj, eventHandlerMethod);
            field.AddEventHandler(valueField, eventHandler);
        }

        public static void RemoveEventHandler(object valueField, string eventName, object obj, MethodInfo eventHandlerMethod) {
            var field        = valueField.GetType().GetEvent(eventName);
            var eventHandler = Delegate.CreateDelegate(field.EventHandlerType, obj, eventHandlerMethod);
            field.RemoveEventHandler(valueField, eventHandler);
        }

        public static CustomAttributeBuilder BuildCustomAttribute<TAttribute, T1>(T1 param1) {
            var attributeType      = typeof(TAttribute);
            var constructorParams = new[] { typeof(T1) };
            var constructorInfo    = attributeType.GetConstructor(constructorParams);
            return new CustomAttributeBuilder(constructorInfo, new object[] { param1 });
        }

        public static CustomAttributeBuilder BuildCustomAttribute<TAttribute>() {
            var attributeType      = typeof(TAttribute);
            var constructorParams = Type.EmptyTypes;
            var constructorInfo    = attributeType.GetConstructor(constructorParams);
            return new CustomAttributeBuilder(constructorInfo, new object[0]);
        }

        /// <summary>
        /// Each attribute on the reflected member is rebuilt from its CustomAttributeData through
        /// CloneAttribute and applied to the builder.
        /// </summary>
        public static void CopyAttributes(PropertyInfo property, PropertyBuilder propertyBuilder) {
            foreach (var attrData in property.GetCustomAttributesData()) {
                propertyBuilder.SetCustomAttribute(CloneAttribute(attrData));
            }
        }

        public static void CopyAttributes(Type type, TypeBuilder typeBuilder) {
              foreach (var attrData in type.GetCustomAttributesData()) {
                typeBuilder.SetCustomAttribute(CloneAttribute(attrData));
            }
        }

        // array arguments come as a collection of typed arguments; the builder wants the typed array
        private static object ArgumentValue(CustomAttributeTypedArgument argument) {
            // Non-array arguments are returned unchanged. For arrays, the element type comes from
            // the argument's array type: an int[] argument gives a new int[] of items.Count,
            // filled in order.
            if (!(argument.Value is IReadOnlyCollection<CustomAttributeTypedArgument> items)) return argument.Value;
            var array = Array.CreateInstance(argument.ArgumentType.GetElementType(), items.Count);
            var i = 0;
            // Recursing converts elements that are themselves typed arguments.
            foreach (var item in items) array.SetValue(ArgumentValue(item), i++);
            return array;
        }

        /// <summary>
        /// Named arguments are split into property and field lists. Each pair of member and value
        /// lists applies the same filter to the same sequence, so the two lists line up index by
        /// index.
        /// </summary>
        public static CustomAttributeBuilder CloneAttribute(CustomAttributeData attrData) {
            if (attrData.NamedArguments.Count == 0) {
                return new CustomAttributeBuilder(
                    attrData.Constructor,
                    attrData.ConstructorArguments.Select(ArgumentValue).ToArray());
            }
            return new CustomAttributeBuilder(
                attrData.Constructor,
                attrData.ConstructorArguments.Select(ArgumentValue).ToArray(),
                attrData.NamedArguments
                    .Where(na => na.MemberInfo is PropertyInfo)
                    .Select(na => (PropertyInfo)na.MemberInfo)
                    .ToArray(),
                attrData.NamedArguments
                    .Where(na => na.MemberInfo is PropertyInfo)
                    .Select(na => ArgumentValue(na.TypedValue))
                    .ToArray(),
                attrData.NamedArguments
                    .Where(na => na.MemberInfo is FieldInfo)
                    .Select(na => (FieldInfo)na.MemberInfo)
                    .ToArray(),
                attrData.NamedArguments
                    .Where(na => na.MemberInfo is FieldInfo)
                    .Select(na => ArgumentValue(na.TypedValue))
                    .ToArray()
                );
        }

        /// <summary>
        /// Emits a private field named with a leading underscore, plus a getter and setter that
        /// only load and store it, with no change notification.
        /// </summary>
        public static PropertyBuilder DefineAutoProperty(TypeBuilder typeBuilder, string name, Type propertyType) {
            var field = typeBuilder.DefineField("_" + name, propertyType, FieldAttributes.Private);

            // property
            var property = typeBuilder.DefineProperty(name, PropertyAttributes.None, propertyType, null);

            // getter
            var getterMethod = typeBuilder.DefineMethod("get_" + name,
                                                        PropertyMethodAttributes, propertyType,
                                                        Type.EmptyTypes);
            var getterMethodIl = getterMethod.GetILGenerator();
            {
                getterMethodIl.Emit(OpCodes.Ldarg_0);
                getterMethodIl.Emit(OpCodes.Ldfld, field);
                getterMethodIl.Emit(OpCodes.Ret);
            }
            // setter
            var setterMethod = typeBuilder.DefineMethod("set_" + name,
                                                        PropertyMethodAttributes, null, new Type[] { propertyType });
            var setterMethodIl = setterMethod.GetILGenerator();
            {
                setterMethodIl.Emit(OpCodes.Ldarg_0);
                setterMethodIl.Emit(OpCodes.Ldarg_1);
                setterMethodIl.Emit(OpCodes.Stfld, field);
                setterMethodIl.Emit(OpCodes.Ret);
            }
            property.SetGetMethod(getterMethod);
            property.SetSetMethod(setterMethod);

            return property;
        }

        /// <summary>
        /// Builds a property from a hooked getter and setter that share the handler field. Each
        /// accessor checks its hook method's signature and throws InvalidOperationException on a
        /// mismatch before that accessor is emitted.
        /// </summary>
        public static PropertyBuilder DefineHookedProperty(TypeBuilder typeBuilder, string name, Type propertyType,
                                                           FieldInfo handlerInstanceField,
                                                           MethodInfo getterMethod, MethodInfo setterMethod,
                                                           FieldInfo[] getterFields = null,
                                                           FieldInfo[] setterFields = null) {
            // property
            var property = typeBuilder.DefineProperty(name, PropertyAttributes.None, propertyType, null);

            // getter and getter parameters validation
            var getter = DefineHookedPropertyGetter(typeBuilder, name, propertyType, handlerInstanceField, getterMethod, getterFields);
            property.SetGetMethod(getter);

            // setter and setter parameters validation
            var setter = DefineHookedPropertySetter(typeBuilder, name, propertyType, handlerInstanceField, setterMethod, setterFields);
            property.SetSetMethod(setter);

            return property;
        }

        /// <summary>
        /// The generated getter calls getterMethod on the object in getterInstanceField, passing
        /// this, the property name and the address of each field in order. This matches a hook such
        /// as GetterMethod(object obj, string propertyName, ref object valueField) with one field.
        /// </summary>
        public static MethodBuilder DefineHookedPropertyGetter(TypeBuilder typeBuilder, string propertyName, Type propertyType, 
                                                               FieldInfo getterInstanceField, MethodInfo getterMethod, FieldInfo[] fields = null) {
            // getter and getter parameters validation
            if (getterMethod.IsStatic) {
                throw new InvalidOperationException("Getter method must not be static");
            }
            if (getterMethod.ReturnType != typeof(object)) {
                throw new InvalidOperationException("Return value of the getter method must be of type object");
            }
            // With one backing field the hook needs 2 + 1 = 3 parameters: object, string, then one
            // by-ref parameter per field.
            if (getterMethod.GetParameters().Length != 2 + (fields != null ? fields.Length : 0)) {
                throw new InvalidOperationException($"Getter method must have {2 + (fields != null ? fields.Length : 0)} parameters");
            }
            if (getterMethod.GetParameters().First().ParameterType != typeof(object)) {
                throw new InvalidOperationException("First parameter of the getter method must be of type object");
            }
            if (getterMethod.GetParameters().Skip(1).First().ParameterType != typeof(string)) {
                throw new InvalidOperationException("Second parameter of the getter method must be of type string");
            }
            if (getterMethod.GetParameters().Skip(2).Any(info => !info.ParameterType.IsByRef)) {
                throw new InvalidOperationException(
                    "Third and further parameters (the field references) of the getter method must be by ref");
            }
            var getter = typeBuilder.DefineMethod("get_" + propertyName,
                                                  PropertyMethodAttributes, propertyType, Type.EmptyTypes);
            
            var getterIL = getter.GetILGenerator();
            {
                getterIL.Emit(OpCodes.Ldarg_0);
                getterIL.Emit(OpCodes.Ldfld, getterInstanceField);
                getterIL.Emit(OpCodes.Ldarg_0);
                getterIL.Emit(OpCodes.Ldstr, propertyName);
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        getterIL.Emit(OpCodes.Ldarg_0);
                        // Ldflda passes the field's address, which lets the hook assign the
                        // backing field through ref.
                        getterIL.Emit(OpCodes.Ldflda, field);
                    }
                }
                // Call rather than callvirt, so the hook is invoked non-virtually on the loaded
                // instance.
                getterIL.Emit(OpCodes.Call, getterMethod);
                // The hook returns object, so value-type properties are unboxed here; reference
                // types pass through as they are.
                if (propertyType.IsValueType) {
                    getterIL.Emit(OpCodes.Unbox_Any, propertyType);
                }
                getterIL.Emit(OpCodes.Ret);
            }

            return getter;
        }
        
        /// <summary>
        /// The emitted setter passes the handler instance, this, the property name, the value
        /// (boxed if it is a value type), then each field's address. The hook's third parameter is
        /// therefore the value, and the rest are by-ref fields.
        /// </summary>
        public static MethodBuilder DefineHookedPropertySetter(TypeBuilder typeBuilder, string propertyName, Type propertyType, 
                                                               FieldInfo setterInstanceField, MethodInfo setterMethod, FieldInfo[] fields = null) {
            // setter and setter parameters validation
            if (setterMethod.IsStatic) {
                throw new InvalidOperationException("Setter method must not be static");
            }
            // For example, one field requires 3 + 1 = 4 parameters.
            if (setterMethod.GetParameters().Length != 3 + (fields != null ? fields.Length : 0)) {
                throw new InvalidOperationException($"Setter method must have {3 + (fields != null ? fields.Length : 0)} parameters");
            }
            if (setterMethod.GetParameters().First().ParameterType != typeof(object)) {
                throw new InvalidOperationException("First parameter of the setter method must be of type object");
            }
            if (setterMethod.GetParameters().Skip(1).First().ParameterType != typeof(string)) {
                throw new InvalidOperationException("Second parameter of the setter method must be of type string");
            }
            if (setterMethod.GetParameters().Skip(2).First().ParameterType != typeof(object)) {
                throw new InvalidOperationException("Third parameter of the setter method must be of type object");
            }
            // Any further parameter must be by-ref, since the emitted code pushes field addresses
            // for them.
            if (setterMethod.GetParameters().Skip(3).Any(info => !info.ParameterType.IsByRef)) {
                throw new InvalidOperationException(
                    "Fourth and further parameters (the field references) of the getter method must be by ref");
            }
            var setter = typeBuilder.DefineMethod("set_" + propertyName,
                                                  PropertyMethodAttributes, null, new[] { propertyType });
            var setterIL = setter.GetILGenerator();
            {
                setterIL.Emit(OpCodes.Ldarg_0);
                setterIL.Emit(OpCodes.Ldfld, setterInstanceField);
                setterIL.Emit(OpCodes.Ldarg_0);
                setterIL.Emit(OpCodes.Ldstr, propertyName);
                setterIL.Emit(OpCodes.Ldarg_1);
                if (propertyType.IsValueType) {
                    setterIL.Emit(OpCodes.Box, propertyType);
                }
                if (fields != null)
                {
                    foreach (var field in fields)
                    {
                        setterIL.Emit(OpCodes.Ldarg_0);
                        setterIL.Emit(OpCodes.Ldflda, field);
                    }
                }
                setterIL.Emit(OpCodes.Call, setterMethod);
                setterIL.Emit(OpCodes.Ret);
            }

            return setter;
        }
        
        /// <summary>
        /// The property-changed method is looked up on the base type, not on the type being built.
        /// The base must therefore declare NotifyOfPropertyChange(string) or
        /// OnPropertyChanged(string).
        /// </summary>
        public static PropertyBuilder DefineObservableProperty(TypeBuilder typeBuilder, string name, Type propertyType) {
            var onPropertyChangedMethod = GetOnPropertyChangedMethod(typeBuilder.BaseType);
            
            var field = typeBuilder.DefineField("_" + name, propertyType, FieldAttributes.Private);

            // property
            var property = typeBuilder.DefineProperty(name, PropertyAttributes.None, propertyType, null);

            // getter
            var getterMethod = typeBuilder.DefineMethod("get_" + name,
                                                        PropertyMethodAttributes, propertyType,
                                                        Type.EmptyTypes);
            var getterMethodIl = getterMethod.GetILGenerator();
            {
                getterMethodIl.Emit(OpCodes.Ldarg_0);
                getterMethodIl.Emit(OpCodes.Ldfld, field);
                getterMethodIl.Emit(OpCodes.Ret);
            }
            // setter
            var setterMethod = typeBuilder.DefineMethod("set_" + name,
                                                        PropertyMethodAttributes, null, new Type[] { propertyType });
            var setterMethodIl = setterMethod.GetILGenerator();
            {
                var retLabel = setterMethodIl.DefineLabel();
                // Compares the incoming value with the stored one and returns at once if they are
                // equal. Otherwise Brfalse jumps to the label where the field is stored and the
                // change is raised with the property name.
                setterMethodIl.Emit(OpCodes.Ldarg_1);
                setterMethodIl.Emit(OpCodes.Ldarg_0);
                setterMethodIl.Emit(OpCodes.Ldfld, field);
                setterMethodIl.Emit(OpCodes.Call, EqualityCompareMethod.MakeGenericMethod(propertyType)); // Call EqualityCompare<T>(T, T)
                setterMethodIl.Emit(OpCodes.Brfalse, retLabel);
                setterMethodIl.Emit(OpCodes.Ret);
                setterMethodIl.MarkLabel(retLabel);
                setterMethodIl.Emit(OpCodes.Ldarg_0);
                setterMethodIl.Emit(OpCodes.Ldarg_1);
                setterMethodIl.Emit(OpCodes.Stfld, field);
                setterMethodIl.Emit(OpCodes.Ldarg_0);
                setterMethodIl.Emit(OpCodes.Ldstr, name);
                setterMethodIl.Emit(OpCodes.Callvirt, onPropertyChangedMethod);
                setterMethodIl.Emit(OpCodes.Ret);
            }
            property.SetGetMethod(getterMethod);
            property.SetSetMethod(setterMethod);

            return property;
        }

        /// <summary>
        /// Prefers NotifyOfPropertyChange and falls back to OnPropertyChanged, each taking one
        /// string; returns null when the type has neither public method.
        /// </summary>
        public static MethodInfo GetOnPropertyChangedMethod(Type type) {
            return type.GetMethod("NotifyOfPropertyChange", new[] { typeof(string) }) ?? //caliburn naming
                   type.GetMethod("OnPropertyChanged", new[] { typeof(string) }); // standard naming
        }

        /// <summary>
        /// Breadth-first walk over GetInterfaces starting from the given interface. The list
        /// doubles as the visited set, so each interface is added once, and the starting interface
        /// itself is not included.
        /// </summary>
        public static Type[] GetAllBaseInterfaces(Type interfaceType) {
            var subInterfaces = new List<Type>();
            var queue         = new Queue<Type>();
            queue.Enqueue(interfaceType);
            while (queue.Count > 0) {
                var current       = queue.Dequeue();
                // The Where is lazy and reads subInterfaces while the loop runs, so an interface
                // added earlier in the same foreach is also skipped.
                var baseInterfaces = current.GetInterfaces().Where(subInterface => !subInterfaces.Contains(subInterface));
                foreach (var baseInterfaceType in baseInterfaces) {
                    subInterfaces.Add(baseInterfaceType);
                    queue.Enqueue(baseInterfaceType);
                }
            }
            return subInterfaces.ToArray();
        }

        private static MethodInfo GetEqualityCompareMethod() {
            return typeof(TypeGenerationTools).GetMethod("EqualityCompare", BindingFlags.Static | BindingFlags.Public);
        }
        
        /// <summary>
        /// Uses object.Equals, so value types are boxed and compared by their Equals override, and
        /// two nulls count as equal.
        /// </summary>
        public static bool EqualityCompare<T>(T a, T b) {
            return Equals(a, b);
        }

        /// <summary>
        /// Emits a method named methodName whose parameters are the callback's parameters after the
        /// first two. Its body loads the instance in callbackInstanceField, this and the method's
        /// own name, forwards each parameter, and calls callbackMethod. A callback taking (object,
        /// string, object sender, NotifyCollectionChangedEventArgs args) yields a method taking
        /// (object, NotifyCollectionChangedEventArgs), which fits a collection-changed delegate.
        /// </summary>
        public static MethodBuilder BuildCallbackMethod(TypeBuilder builder, string methodName, MethodAttributes attributes,
                                                        FieldInfo callbackInstanceField, MethodInfo callbackMethod) {
            if (callbackMethod == null) throw new ArgumentNullException(nameof(callbackMethod));
            if (callbackMethod.GetParameters().Length < 2) {
                throw new ArgumentException("Callback method must have two or more parameters", nameof(callbackMethod));
            }
            if (callbackMethod.GetParameters()[0].ParameterType != typeof(object)) {
                throw new ArgumentException("First parameter of the callback method must be of type object", nameof(callbackMethod));
            }
            if (callbackMethod.GetParameters()[1].ParameterType != typeof(string)) {
                throw new ArgumentException("Second parameter of the callback method must be of type string", nameof(callbackMethod));
            }
            // The return type is copied from the callback, so a void callback gives a void method.
            var methodBuilder = builder.DefineMethod(methodName,
                                                  attributes, callbackMethod.ReturnType,
                                                  callbackMethod.GetParameters().Skip(2)
                                                                .Select(info => info.ParameterType).ToArray());
            
            var methodIl = methodBuilder.GetILGenerator();
            {
                methodIl.Emit(OpCodes.Ldarg_0);
                methodIl.Emit(OpCodes.Ldfld, callbackInstanceField);
                methodIl.Emit(OpCodes.Ldarg_0);
                methodIl.Emit(OpCodes.Ldstr, methodBuilder.Name);
                for (int i = 0; i < callbackMethod.GetParameters().Length - 2; i++)
                {
                    // Argument 0 is this, so i + 1 loads the emitted method's own parameters in
                    // order. Ldarg_S takes a one-byte index, which limits forwarding to 255
                    // parameters.
                    methodIl.Emit(OpCodes.Ldarg_S, (byte)(i + 1));
                }
                methodIl.Emit(OpCodes.Call, callbackMethod);
                methodIl.Emit(OpCodes.Ret);

            }
            return methodBuilder;
        }
    }
}
