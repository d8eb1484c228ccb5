/*
 * Implements collection-typed properties of generated models: it can create a missing collection
 * on first read and pass change events from the collection and its items on to the model.
 * Implement emits two public callbacks for the property, named after it with OnCollectionChanged
 * and OnCollectionItemChanged, which call back into PropertyOnCollectionChanged and
 * PropertyOnCollectionItemChanged here. SetterMethod finds those callbacks by name on the model's
 * type, detaches them from the old collection and its items, and attaches them to the new ones.
 * The handlers then raise the model's property-changed method with names such as Items[] or
 * Items[].Name.
 */
using System;
using System.Collections.Generic;
using DynamicModel.Idm.Exceptions;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace DynamicModel.Idm.PropertyImplementers {
    public class CollectionPropertyImplementation : HookedPropertyImplementation {
        public ModelImplementerOptions    Options { get; }

        /// <summary>
        /// A null from the base getter is replaced with a new collection only when
        /// AutoCreateCollections is set. It is stored through SetterMethod rather than directly, so
        /// the propagation handlers are attached to it as well.
        /// </summary>
        public override object GetterMethod(object obj, string propertyName, ref object valueField) {
            var value = base.GetterMethod(obj, propertyName, ref valueField);
            if (value != null || !Options.AutoCreateCollections) { return value; }
            value = AutoCreateCollection(obj, propertyName);
            SetterMethod(obj, propertyName, value, ref valueField);
            return value;
        }

        public override void SetterMethod(object obj, string propertyName, object value, ref object valueField) {
            // Assigning the instance already held returns before the base setter runs, so no
            // handler is removed and re-added.
            if (value == valueField) {
                return;
            }
            if (!Options.UseNotificationPropagation) {
                base.SetterMethod(obj, propertyName, value, ref valueField);
                return;
            }
            // These resolve the callbacks that Implement emits when UseNotificationPropagation is
            // on; each name is the property name plus a fixed suffix, e.g.
            // ItemsOnCollectionChanged.
            var newEventHandlerMethod = obj.GetType().GetMethod(propertyName + "OnCollectionChanged");
            var itemChangedMethod = obj.GetType().GetMethod(propertyName + "OnCollectionItemChanged");

            // Detach from the outgoing collection and its items first, while valueField still
            // holds it; after the base setter it would point at the new value.
            if (valueField is INotifyCollectionChanged) {
                TypeGenerationTools.RemoveEventHandler(valueField, "CollectionChanged", obj, newEventHandlerMethod);
                if (valueField is System.Collections.IEnumerable oldItems) {
                    foreach (var item in oldItems.OfType<INotifyPropertyChanged>()) {
                        TypeGenerationTools.RemoveEventHandler(item, "PropertyChanged", obj, itemChangedMethod);
                    }
                }
            }

            base.SetterMethod(obj, propertyName, value, ref valueField);

            // valueField is read again after the base setter, so handlers go to whatever it holds
            // now; a null or non-observable value gets none.
            if (valueField is INotifyCollectionChanged) {
                TypeGenerationTools.AddEventHandler(valueField,"CollectionChanged",obj,newEventHandlerMethod);
                if (valueField is System.Collections.IEnumerable newItems) {
                    foreach (var item in newItems.OfType<INotifyPropertyChanged>()) {
                        TypeGenerationTools.AddEventHandler(item, "PropertyChanged", obj, itemChangedMethod);
                    }
                }
            }
        }

        /// <summary>
        /// Looks the implementation up by the property type's open generic definition and closes it
        /// with the property's own type arguments. If the options map IList&lt;&gt; to
        /// List&lt;&gt;, an IList&lt;string&gt; property yields a new List&lt;string&gt;. A missing
        /// property or mapping throws.
        /// </summary>
        protected object AutoCreateCollection(object obj, string propertyName) {
            var property = obj.GetType().GetProperty(propertyName);
            if (property == null)
                throw new KeyNotFoundException(String.Concat("Cannot found property ",propertyName));
            var propertyType = property.PropertyType.IsConstructedGenericType ? property.PropertyType.GetGenericTypeDefinition() : property.PropertyType;
            if (!Options.CollectionImplementations.TryGetValue(propertyType, out var implementationType))
                throw new ImplementationNotFoundException(propertyType);
            var instance = Activator.CreateInstance(implementationType.MakeGenericType(property.PropertyType.GenericTypeArguments));
            if (instance == null)
                throw new CannotCreateInstanceException(implementationType, propertyType);
            return instance;
        }

        /// <summary>
        /// Keeps item subscriptions in step with the collection, then reports the whole collection
        /// as changed under the property name plus []. Move only reorders items, so it goes
        /// straight to the notification; any other action throws.
        /// </summary>
        public void
            PropertyOnCollectionChanged(object obj, string methodName, object sender, NotifyCollectionChangedEventArgs args) {
            MethodInfo collectionItemChangedMethod;
            switch (args.Action) {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    collectionItemChangedMethod = obj.GetType()
                                                     .GetMethod(InterfaceProperty.Name + "OnCollectionItemChanged");
                    if (args.OldItems != null) {
                        foreach (var item in args.OldItems.OfType<INotifyPropertyChanged>()) {
                            TypeGenerationTools.RemoveEventHandler(item, "PropertyChanged", obj,
                                                                   collectionItemChangedMethod);
                        }
                    }
                    if (args.NewItems != null) {
                        foreach (var item in args.NewItems.OfType<INotifyPropertyChanged>()) {
                            TypeGenerationTools.AddEventHandler(item, "PropertyChanged", obj, collectionItemChangedMethod);
                        }
                    }
                    goto case NotifyCollectionChangedAction.Move;

                case NotifyCollectionChangedAction.Move:
                    TypeGenerationTools.GetOnPropertyChangedMethod(obj.GetType())
                                       .Invoke(obj, new object[] { InterfaceProperty.Name + "[]" });
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// An item's change is reported on the model as property name, [] and the item's property,
        /// e.g. Items[].Name when Name changes on an item of Items.
        /// </summary>
        public void PropertyOnCollectionItemChanged(object obj, string methodName, object sender,
                                                    PropertyChangedEventArgs args) {
            TypeGenerationTools
                .GetOnPropertyChangedMethod(obj.GetType())
                .Invoke(obj, new object[] { InterfaceProperty.Name + "[]." + args.PropertyName });
        }

        public CollectionPropertyImplementation(TypeBuilder typeBuilder, PropertyInfo interfaceProperty,
                                                      Func<Type, bool, Type> implementationResolver, ModelImplementerOptions options)
            : base(typeBuilder, interfaceProperty, implementationResolver) {
            Options = options;
        }

        /// <summary>
        /// The emitted callbacks load HandlerInstanceFieldBuilder as their call target, so that
        /// field must refer to this object by the time events fire.
        /// </summary>
        public override void Implement()
        {
            base.Implement();
            if (!Options.UseNotificationPropagation) {
                return;
            }
            TypeGenerationTools.BuildCallbackMethod(TypeBuilder,
                                                    InterfaceProperty.Name + "OnCollectionChanged",
                                                    MethodAttributes.Public, HandlerInstanceFieldBuilder,
                                                    GetType().GetMethod("PropertyOnCollectionChanged"));
            TypeGenerationTools.BuildCallbackMethod(TypeBuilder, InterfaceProperty.Name + "OnCollectionItemChanged",
                                                    MethodAttributes.Public, HandlerInstanceFieldBuilder,
                                                    GetType().GetMethod("PropertyOnCollectionItemChanged"));
        }

    }
}
