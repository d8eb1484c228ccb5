using DynamicModel.Idm.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.AvaloniaApp.Services.Libraries
{
    /// <summary>
    /// Library of heightmaps.
    /// </summary>
    public class HeightmapLibrary : ILibrary<IStylesheetGradient>
    {
        /// <summary>
        /// Create heightmap library.
        /// </summary>
        /// <param name="factory">Json factory.</param>
        /// <param name="rootPath">Root path of heightmaps directory.</param>
        public HeightmapLibrary(DynamicModel.Idm.IFactory factory, string rootPath)
        {
            RootPath = rootPath;
            Factory = factory;
        }

        /// <summary>
        /// Root path of heightmaps directory.
        /// </summary>
        public string RootPath { get; }

        /// <summary>
        /// Json factory.
        /// </summary>
        public DynamicModel.Idm.IFactory Factory { get; }

        /// <summary>
        /// Get names of heighmaps in directory.
        /// </summary>
        /// <returns>List of heightmap file names.</returns>
        public async Task<List<string>> GetNamesAsync()
        {
            // Enumeration runs on the thread pool so the caller is not blocked by disk access.
            var names = await Task.Run(() =>
            {
                try
                {
                    // EnumerateFiles yields paths prefixed with RootPath, not bare file names; a
                    // failure here yields an empty list.
                    return Directory.EnumerateFiles(RootPath, "*.json", SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    // Swallow.
                    return [];
                }
            });
            return names.ToList();
        }

        /// <summary>
        /// Load heightmap.
        /// </summary>
        /// <param name="name">Name of heightmap.</param>
        /// <returns>Heightmap.</returns>
        public async Task<IStylesheetGradient> LoadAsync(string name)
        {
            // GetFullPath resolves ".." before the prefix check, e.g. RootPath "/lib/heightmaps"
            // with name "../x.json" becomes "/lib/x.json" and throws.
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(RootPath, name));
            if (!path.StartsWith(RootPath))
            {
                throw new InvalidOperationException($"File {path} to open is out of root path {RootPath}");
            }

            // The read cannot be cancelled.
            var content = await File.ReadAllTextAsync(path, CancellationToken.None);
            return Factory.DeserializeFromJson<IStylesheetGradient>(content);
        }
    }
}
