/*
 * Adds a single lazy data template that resolves a view when a view model is displayed, instead of
 * pre-registering pairs. Match accepts non-null data whose runtime type name ends in ViewModel and
 * for which a view resolves; Build resolves again, instantiates the view and sets the data as its
 * DataContext. Resolution tries the full name with .ViewModels. mapped to .Views. and ViewModel to
 * View, then a simple-name search, and is cached per view model type.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Collections.Concurrent;
using System.Reflection;

namespace Peltafen.AvaloniaApp;

public static class DynamicViewLocatorRegistration
{
    public static void RegisterDynamicViewLocator(this Avalonia.Application app, Assembly? assembly = null)
    {
        // Only this assembly is searched; without an argument it is the one that holds this code.
        assembly ??= Assembly.GetExecutingAssembly();
        app.DataTemplates.Add(new ConventionViewLocatorTemplate(assembly));
    }

    private sealed class ConventionViewLocatorTemplate : IDataTemplate
    {
        private readonly Assembly _assembly;
        /// <summary>
        /// Null results are cached too, so a view model with no view costs one type scan rather
        /// than one per Match call.
        /// </summary>
        private readonly ConcurrentDictionary<Type, Type?> _cache = new();

        public ConventionViewLocatorTemplate(Assembly assembly)
        {
            _assembly = assembly;
        }

        public bool Match(object? data)
        {
            if (data is null)
            {
                return false;
            }

            var dataType = data.GetType();
            // Only the runtime type's own name is checked, so a subclass without the ViewModel
            // suffix is rejected even if its base type would resolve.
            if (!dataType.Name.EndsWith("ViewModel", StringComparison.Ordinal))
            {
                return false;
            }

            return ResolveViewType(dataType) is not null;
        }

        public Control Build(object? data)
        {
            if (data is null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            var dataType = data.GetType();
            var viewType = ResolveViewType(dataType);
            if (viewType is null)
            {
                throw new InvalidOperationException($"No matching view found for view model '{dataType.FullName}'.");
            }

            // Activator throws if the view has no public parameterless constructor, before this
            // check is reached.
            if (Activator.CreateInstance(viewType) is not Control control)
            {
                throw new InvalidOperationException($"Type '{viewType.FullName}' is not a Control or could not be created.");
            }

            control.DataContext = data;
            return control;
        }

        private Type? ResolveViewType(Type viewModelType)
        {
            // The static lambda gets the assembly as state instead of capturing this; under
            // contention the factory may run more than once, yielding the same result.
            return _cache.GetOrAdd(viewModelType, static (vmType, state) =>
            {
                var assembly = state;

                // 1. Convention: replace .ViewModels. + "ViewModel" with .Views. + "View"
                var vmFullName = vmType.FullName;
                if (!string.IsNullOrWhiteSpace(vmFullName))
                {
                    var guessedViewFullName = vmFullName
                        .Replace(".ViewModels.", ".Views.", StringComparison.Ordinal)
                        .Replace("ViewModel", "View", StringComparison.Ordinal);

                    // Returns null instead of throwing when the guessed name does not exist.
                    var candidate = assembly.GetType(guessedViewFullName, throwOnError: false, ignoreCase: false);
                    if (candidate is not null && typeof(Control).IsAssignableFrom(candidate))
                    {
                        return candidate;
                    }
                }

                // 2. Fallback: search all Controls in the assembly for the matching simple name
                var expectedSimpleName = vmType.Name.Replace("ViewModel", "View", StringComparison.Ordinal);
                // Reached only when the convention guess fails.
                return assembly
                    .GetTypes()
                    .FirstOrDefault(t =>
                        !t.IsAbstract &&
                        typeof(Control).IsAssignableFrom(t) &&
                        t.Name.Equals(expectedSimpleName, StringComparison.Ordinal));
            }, _assembly);
        }
    }
}
