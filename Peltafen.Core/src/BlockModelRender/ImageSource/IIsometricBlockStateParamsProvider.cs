/*
 * Returns the isometric parameter array for a block state index; it is disposable.
 */
using Peltafen.Core.AsyncProviders;

namespace Peltafen.Core.BlockModelRender.ImageSource;

public interface IIsometricBlockStateParamsProvider : IDisposable
{
    IsometricBlockStateParams[] Get(int blockStateIndex);
}
