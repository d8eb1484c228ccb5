using System.Collections.ObjectModel;
using System.Reflection;
using DynamicModel.Idm;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.Project;

// The factory of the model classes (settings, stylesheets, highlights) that the engines and exports take: DynamicModel.Idm
// implements every [IdmEntity] interface of Peltafen.Core and of the given assemblies, notifying, with collections made on creation.
public static class ModelFactory
{
    public static IFactory Create(params Assembly[] modelAssemblies)
    {
        var builder = new ModelDefinitionBuilder();
        // Only interfaces marked with [IdmEntity] directly are taken, since inherited attributes
        // are not looked up. The Core assembly is always scanned first. GetTypes throws
        // ReflectionTypeLoadException when an assembly's types cannot all load.
        foreach (var type in modelAssemblies.Prepend(typeof(IStylesheetGradient).Assembly).SelectMany(a => a.GetTypes())
                     .Where(t => t.IsInterface && t.IsDefined(typeof(IdmEntityAttribute), false)))
            builder.WithType(type);
        var definition = new ModelDefinition();
        builder.Build(definition);
        var implementation = new ModelImplementation();
        // IList and ICollection members become ObservableCollection, so their changes notify.
        // IDictionary members become a plain Dictionary, which raises no change events.
        new ModelImplementer(definition, implementation, new ModelImplementerOptions
        {
            BaseType = typeof(ModelBase),
            UseNotification = true,
            UseNotificationPropagation = true,
            AutoCreateCollections = true,
            CollectionImplementations =
            {
                [typeof(IList<>)] = typeof(ObservableCollection<>),
                [typeof(ICollection<>)] = typeof(ObservableCollection<>),
                [typeof(IDictionary<,>)] = typeof(Dictionary<,>),
            },
        }).UpdateImplementation();
        return new Factory(implementation);
    }
}
