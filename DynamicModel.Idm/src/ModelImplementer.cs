/*
 * Generates runtime classes for the interfaces in a ModelDefinition and records them in a
 * ModelImplementation. UpdateImplementation picks the definitions not yet implemented and orders
 * them so a base interface precedes interfaces deriving from it. It defines a TypeBuilder for
 * each, then fills in and finishes each class in that order. A resolver closure lets property
 * implementers see both unfinished builders and finished types, and each property goes to the
 * first IPropertyImplementer that accepts it.
 */
using System.Reflection;
using DynamicModel.Idm.PropertyImplementers;
using System.Reflection.Emit;
using System.Runtime.Serialization;

namespace DynamicModel.Idm;

public class ModelImplementer
{

    public ModelImplementer(
        ModelDefinition modelDefinition,
        ModelImplementation modelImplementation,
        ModelImplementerOptions options
    )
    {
        this.ModelDefinition = modelDefinition;
        this.ModelImplementation = modelImplementation;
        Options = options;
        // Without a supplied module each implementer gets its own dynamic assembly; a shared
        // module from the options holds all generated types, so their names must not clash.
        ModuleBuilder = options.ModuleBuilder ?? CreateDefaultModuleBuilder();
        this.DefaultPropertyImplementer = new SimplePropertyImplementer(this);
        // Order matters here: GetPropertyImplementer takes the first implementer that accepts a
        // property.
        this.PropertyImplementers = new List<IPropertyImplementer>
            {
                new DictionaryPropertyImplementer(this),
                new CollectionPropertyImplementer(this),
                new ListPropertyImplementer(this),
                new SimplePropagatingPropertyImplementer(this)
            };
    }

    public ModuleBuilder ModuleBuilder { get; }

    public ModelImplementerOptions Options { get; }

    public ModelDefinition ModelDefinition { get; }

    public ModelImplementation ModelImplementation { get; }

    protected IPropertyImplementer DefaultPropertyImplementer { get; }

    protected ICollection<IPropertyImplementer> PropertyImplementers { get; }

    public void UpdateImplementation()
    {
        var typeBuilders = new Dictionary<Type, TypeBuilder>();
        // The resolver captures typeBuilders by reference, so builders added in the loop below are
        // visible to it.
        var typeResolver = CreateImplementationResolver(typeBuilders);

        // Already implemented interfaces are skipped, so a later call only generates newly added
        // definitions.
        var definitionsToProcess = this.ModelDefinition.EntityDefinitions
            .Where(t => !this.ModelImplementation.TypeImplementations.ContainsKey(t.MainInterface)).ToArray();
        var sortedDefinitionsToProcess = SortByDependency(definitionsToProcess, typeResolver);
        // All builders exist before any type is implemented, so a property typed as another entity
        // of this batch resolves to that entity's builder; sorted order ensures a base builder
        // exists when a derived builder asks for its parent class.
        foreach (var entityDefinition in sortedDefinitionsToProcess)
        {
            typeBuilders[entityDefinition.MainInterface] = CreateTypeBuilder(entityDefinition, typeResolver);
        }
        // The same order finishes each base class before any class deriving from it is created.
        foreach (var definition in sortedDefinitionsToProcess)
        {
            var resultType = ImplementType(definition, typeBuilders[definition.MainInterface], typeResolver);
            this.ModelImplementation.TypeImplementations.Add(definition.MainInterface, resultType);
        }
        // Configured mappings are written last through the indexer, replacing existing entries; an
        // open generic key such as IList<> lets Factory close it for any element type.
        foreach (var implementationDefinition in this.Options.CollectionImplementations)
        {
            this.ModelImplementation.TypeImplementations[implementationDefinition.Key] = implementationDefinition.Value;
        }
    }

    /// <summary>
    /// Example: with IA and IB : IA both defined and unimplemented, the first pass puts IA, which
    /// has no base, into result and IB into toProcess; the next loop round finds IA in result and
    /// moves IB. A base that is already implemented is found by the resolver in the first pass.
    /// </summary>
    private ICollection<EntityDefinition> SortByDependency(
        ICollection<EntityDefinition> entityDefinitions,
        Func<Type, bool, Type?> implementationResolver)
    {
        List<EntityDefinition> result = new List<EntityDefinition>(entityDefinitions.Count);
        List<EntityDefinition> toProcess = new List<EntityDefinition>(entityDefinitions.Count);
        foreach (var definition in entityDefinitions)
        {
            var baseInterface = GetBaseInterface(definition);
            if(baseInterface == null || implementationResolver.Invoke(baseInterface, false) != null)
            {
                result.Add(definition);
            }
            else
            {
                toProcess.Add(definition);
            }
        }
        while(toProcess.Count > 0)
        {
            EntityDefinition[] processed = 
                toProcess.Where(
                        definition => result.Any(d => d.MainInterface == GetBaseInterface(definition))
                    ).ToArray();
            // A round without progress means every remaining definition waits on a base that is
            // never placed, as in a cycle; without this check the loop would never end.
            if(processed.Length == 0)
            {
                throw new InvalidOperationException(
                    "Circular interface inheritance or unknown base interface found when sorting type definitions");
            }

            for (int i = 0; i < processed.Length; ++i)
            {
                var main = processed[i];
                result.Add(main);
                toProcess.Remove(main);
            }
        }
        return result;
    }

    private ModuleBuilder CreateDefaultModuleBuilder()
    {
        var assemblyAndModuleName = this.GetType().FullName + ".GeneratedTypes";

        var assemblyName = new AssemblyName(assemblyAndModuleName);
        var assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);
        var moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyAndModuleName);
        return moduleBuilder;
    }

    private Func<Type, bool, Type?> CreateImplementationResolver(Dictionary<Type, TypeBuilder> typeBuilders)
    {
        // Looks first at builders of the current batch, then at the finished map; when neither has
        // the interface the flag chooses between returning null and throwing. A result may be an
        // unfinished TypeBuilder.
        return (interfaceType, throwIfNotFound) =>
        {
            Type? resultType;
            if (typeBuilders.TryGetValue(interfaceType, out var typeBuilder))
            {
                resultType = typeBuilder;
            }
            else if (this.ModelImplementation.TypeImplementations.TryGetValue(interfaceType, out Type? implementationType))
            {
                resultType = implementationType;
            }
            else
            {
                resultType = null;
            }

            if (resultType == null && throwIfNotFound)
            {
                throw new Exceptions.ImplementationNotFoundException(interfaceType);
            }
            return resultType;
        };
    }

    private TypeBuilder CreateTypeBuilder(EntityDefinition entityDefinition, Func<Type, bool, Type?> implementationResolver)
    {
        var typeName = GetImplementationTypeName(entityDefinition);
        // The parent class is the base interface's implementation, or Options.BaseType when no
        // defined base exists.
        TypeBuilder result = ModuleBuilder.DefineType(typeName,
            TypeAttributes.AnsiClass,
            GetBaseType(entityDefinition, implementationResolver));
        result.SetCustomAttribute(TypeGenerationTools.BuildCustomAttribute<DataContractAttribute>());
        // Together these flags equal FieldAttributes.Public, which lets the GetField call in
        // ImplementType find this static field with default binding flags.
        result.DefineField("__factory", typeof(object),
            FieldAttributes.FamANDAssem | FieldAttributes.Family | FieldAttributes.Static);

        return result;
    }

    /// <summary>
    /// Drops the interface name's first character and adds the prefix: My.Model.IPerson with prefix
    /// Gen gives My.Model.GenPerson, or My.Model.Outer.GenPerson when nested in Outer.
    /// </summary>
    private string GetImplementationTypeName(EntityDefinition entityDefinition)
    {
        return entityDefinition.MainInterface.Namespace
               + (entityDefinition.MainInterface.DeclaringType != null ? "." + entityDefinition.MainInterface.DeclaringType.Name : "")
               + "."
               + (Options.ImplementationTypeNamePrefix ?? "") + entityDefinition.MainInterface.Name.Substring(1);
    }

    private Type ImplementType(EntityDefinition entityDefinition, TypeBuilder typeBuilder,
        Func<Type, bool, Type?> implementationResolver)
    {
        typeBuilder.AddInterfaceImplementation(entityDefinition.MainInterface);
        if (entityDefinition.AdditionalInterfaces != null)
        {
            foreach (var additionalInterface in entityDefinition.AdditionalInterfaces)
            {
                typeBuilder.AddInterfaceImplementation(additionalInterface);
            }
        }

        TypeGenerationTools.CopyAttributes(entityDefinition.MainInterface, typeBuilder);
        if (entityDefinition.AdditionalInterfaces!= null)
        {
            foreach (var additionalInterface in entityDefinition.AdditionalInterfaces)
            {
                TypeGenerationTools.CopyAttributes(additionalInterface, typeBuilder);
            }
        }

        // Implementers are chosen first, then properties are emitted sorted by name; the objects
        // ImplementProperty returns are kept for the step after creation.
        var propertyImplementations = GetProperties(entityDefinition).ToDictionary(info => info,
                info => GetPropertyImplementer(entityDefinition, info, implementationResolver)).OrderBy(pair => pair.Key.Name)
            .ToDictionary(pair => pair.Key, pair => pair.Value.ImplementProperty(typeBuilder, pair.Key, implementationResolver));
        var resultType = typeBuilder.CreateTypeInfo() ??
                         throw new NullReferenceException("Cannot create type for " + entityDefinition.MainInterface.FullName);
        // Every generated class stores this implementer in its static __factory field.
        resultType.GetField("__factory")!.SetValue(null, this);
        // Each property implementer gets a second call with the finished type, after the static
        // field is set.
        foreach (var property in propertyImplementations.Values)
        {
            property.InitializeType(resultType, implementationResolver);
        }
        return resultType;
    }

    /// <summary>
    /// Type.GetProperties on an interface returns only its own members, so inherited interfaces are
    /// walked breadth-first, skipping those already implemented or defined as entities. Example:
    /// for IEmployee : IPerson, IAudit with only IPerson defined, properties come from IEmployee
    /// and IAudit, and IPerson's arrive with the parent class.
    /// </summary>
    private IEnumerable<PropertyInfo> GetProperties(EntityDefinition entityDefinition)
    {
        var result = new List<PropertyInfo>();
        var interfaceTypes = new List<Type>();
        var subinterfacesTypeQueue = new Queue<Type>();
        interfaceTypes.Add(entityDefinition.MainInterface);
        subinterfacesTypeQueue.Enqueue(entityDefinition.MainInterface);
        if (entityDefinition.AdditionalInterfaces != null)
        {
            // The Where filter runs lazily against the growing interfaceTypes, so an additional
            // interface that repeats or equals the main one is queued once.
            foreach (var additionalInterface in entityDefinition.AdditionalInterfaces.Where(i => !interfaceTypes.Contains(i)))
            {
                interfaceTypes.Add(additionalInterface);
                subinterfacesTypeQueue.Enqueue(additionalInterface);
            }
        }
        while (subinterfacesTypeQueue.Count > 0)
        {
            var currentInterface = subinterfacesTypeQueue.Dequeue();
            foreach (var subInterface in currentInterface.GetInterfaces().Where(subInterface =>
                         !interfaceTypes.Contains(subInterface) && !this.ModelImplementation.TypeImplementations.ContainsKey(subInterface) &&
                         this.ModelDefinition.EntityDefinitions.All(d => d.MainInterface != subInterface)))
            {
                interfaceTypes.Add(subInterface);
                subinterfacesTypeQueue.Enqueue(subInterface);
            }
            // The Contains check drops a PropertyInfo already collected from another interface.
            result.InsertRange(0,
                currentInterface.GetProperties().Where(x => !result.Contains(x)));
        }
        return result.ToArray();
    }

    /// <summary>
    /// Returns the one defined entity interface among all inherited interfaces, implemented or not;
    /// more than one is rejected because a class has a single parent class.
    /// </summary>
    private Type? GetBaseInterface(EntityDefinition definition)
    {
        var baseInterfaces = TypeGenerationTools.GetAllBaseInterfaces(definition.MainInterface)
                                                .Where(i => this.ModelDefinition.EntityDefinitions.Any(d => d.MainInterface == i)).ToArray();
        if (baseInterfaces.Length == 0)
        {
            return null;
        }
        if (baseInterfaces.Length > 1)
        {
            throw new InvalidOperationException("Interface " + definition.MainInterface.FullName + " has more than one base interfaces");
        }
        return baseInterfaces[0];
    }

    private Type GetBaseType(EntityDefinition definition, Func<Type, bool, Type?> implementationResolver)
    {
        var baseInterface = GetBaseInterface(definition);
        return baseInterface != null ? implementationResolver(baseInterface, true)! : Options.BaseType;
    }


    private IPropertyImplementer GetPropertyImplementer(EntityDefinition entityDefinition, PropertyInfo propertyInfo,
        Func<Type, bool, Type?> implementationResolver)
    {
        foreach (var implementer in this.PropertyImplementers)
        {
            if (implementer.CanImplementProperty(propertyInfo, implementationResolver))
            {
                return implementer;
            }
        }
        return DefaultPropertyImplementer;
    }
}
