using System;
using System.IO;
using Peltafen.Core.Model.Stylesheets;

namespace Peltafen.AvaloniaApp.Services.Libraries
{
    /// <summary>
    /// Library of presets managed by application.
    /// </summary>
    public class Library : ILibrary
    {
        /// <summary>
        /// Create library.
        /// </summary>
        /// <param name="factory">JSON model factory.</param>
        public Library(DynamicModel.Idm.IFactory factory)
        {
            // Based on the application directory rather than the working directory, so the
            // location does not depend on where the app is launched.
            var libraryPath = Path.Combine(AppContext.BaseDirectory, "library");
            Heightmaps = new HeightmapLibrary(factory, Path.Combine(libraryPath, "heightmaps"));
        }

        /// <summary>
        /// Heightmaps library.
        /// </summary>
        public ILibrary<IStylesheetGradient> Heightmaps { get; }
    }
}
