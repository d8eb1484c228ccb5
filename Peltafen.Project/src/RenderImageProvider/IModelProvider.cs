/*
 * Looks up an isometric model by its name. The provider itself is disposable.
 */
using System;
using Peltafen.Core.Isometric;

namespace Peltafen.Project.RenderImageProvider;

public interface IModelProvider : IDisposable
{
    Model GetModel(string modelName);
}
