/*
 * Lists item names asynchronously and loads one item by name, possibly null; ILibrary exposes such
 * a store of stylesheet gradients as Heightmaps.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.AvaloniaApp.Services.Libraries;

public interface ILibrary
{
    ILibrary<IStylesheetGradient> Heightmaps { get; }
}

public interface ILibrary<T> where T : class
{
    Task<List<string>> GetNamesAsync();
    Task<T?> LoadAsync(string name);
}
