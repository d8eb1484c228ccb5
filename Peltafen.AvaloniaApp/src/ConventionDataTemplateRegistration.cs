/*
 * Registers Avalonia data templates up front by scanning an assembly's concrete, non-generic types
 * and pairing each type named ...ViewModel with a Control-derived view found by naming convention.
 * A pairing first tries the view model's full name with .ViewModels. mapped to .Views. and
 * ViewModel to View, then falls back to a simple-name match anywhere in the assembly. Each pair
 * becomes a template that matches instances of that view model type and builds a new view with the
 * instance as its DataContext.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Reflection;

namespace Peltafen.AvaloniaApp;

public static class ConventionDataTemplateRegistration
{
    public static void RegisterConventionDataTemplates(this Application app, Assembly? assembly = null)
    {
        // Defaults to the assembly that holds this code.
        assembly ??= Assembly.GetExecutingAssembly();

        var allTypes = assembly.GetTypes().Where(t => t is { IsAbstract: false, IsGenericTypeDefinition: false }).ToArray();

        // Keyed by full name so the convention guess in FindMatchingViewType is a single lookup;
        // only Controls whose names end in View are included.
        var viewTypesByFullName = allTypes
            .Where(t => typeof(Control).IsAssignableFrom(t) && t.Name.EndsWith("View", StringComparison.Ordinal))
            .ToDictionary(
                t => t.FullName ?? t.Name,
                t => t,
                StringComparer.Ordinal);

        foreach (var viewModelType in allTypes.Where(t => t.Name.EndsWith("ViewModel", StringComparison.Ordinal)))
        {
            var viewType = FindMatchingViewType(viewModelType, allTypes, viewTypesByFullName);
            // A view model with no matching view gets no template.
            if (viewType is null)
            {
                continue;
            }

            app.DataTemplates.Add(new ReflectionDataTemplate(viewModelType, viewType));
        }
    }

    private static Type? FindMatchingViewType(
        Type viewModelType,
        Type[] allTypes,
        IReadOnlyDictionary<string, Type> viewTypesByFullName)
    {
        var vmFullName = viewModelType.FullName;
        if (!string.IsNullOrWhiteSpace(vmFullName))
        {
            // Example: Peltafen.AvaloniaApp.ViewModels.MainViewModel becomes
            // Peltafen.AvaloniaApp.Views.MainView; every occurrence of ViewModel is replaced, not
            // only the suffix.
            var guessedViewFullName = vmFullName
                .Replace(".ViewModels.", ".Views.", StringComparison.Ordinal)
                .Replace("ViewModel", "View", StringComparison.Ordinal);

            if (viewTypesByFullName.TryGetValue(guessedViewFullName, out var exactViewType))
            {
                return exactViewType;
            }
        }

        // The fallback ignores namespaces, so when several Controls share the name, the first in
        // type order wins.
        var expectedSimpleName = viewModelType.Name.Replace("ViewModel", "View", StringComparison.Ordinal);
        return allTypes.FirstOrDefault(t =>
            typeof(Control).IsAssignableFrom(t)
            && !t.IsAbstract
            && t.Name.Equals(expectedSimpleName, StringComparison.Ordinal));
    }

    private sealed class ReflectionDataTemplate : IDataTemplate
    {
        private readonly Type _viewModelType;
        private readonly Type _viewType;

        public ReflectionDataTemplate(Type viewModelType, Type viewType)
        {
            _viewModelType = viewModelType;
            _viewType = viewType;
        }

        public bool Match(object? data)
        {
            // IsInstanceOfType also accepts subclasses of the view model type.
            return data is not null && _viewModelType.IsInstanceOfType(data);
        }

        public Control Build(object? data)
        {
            // Needs a public parameterless constructor; each call builds a separate view instance.
            if (Activator.CreateInstance(_viewType) is not Control control)
            {
                throw new InvalidOperationException($"Could not create view '{_viewType.FullName}' or it is not a Control.");
            }

            control.DataContext = data;
            return control;
        }
    }
}
