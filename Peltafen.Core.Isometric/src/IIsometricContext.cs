/*
 * Declares a context that gathers the block-state providers, the sprite size and the sun direction
 * under one disposable object. Its EnsureGeneratedAsync call prepares a batch of block states
 * across those providers.
 */
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using System.Threading.Tasks;
using System;

namespace Peltafen.Core.Isometric;

public interface IIsometricContext : IDisposable
{
    public Size SpriteSize { get; }
    public IBlockStateModelProvider ModelProvider { get; }
    public IBlockStateParamsProvider ParamsProvider { get; }
    public IBlockStateImageProvider ImageProvider { get; }
    public IBlockStateQuadsProvider QuadsProvider { get; }
    public IBlockStateCombinedImageProvider CombinedProvider { get; }
    /// <summary>
    /// These map providers have init setters, unlike the ones above, so an object initializer can
    /// replace or null them after construction.
    /// </summary>
    public IBlockStateAmbientOcclusionMapProvider AmbientOcclusionMapProvider { get; init; }
    public IBlockStateHitTestMapProvider HitTestMapProvider { get; init; }
    public IBlockStateIlluminationMapProvider IlluminationMapProvider { get; init; }
    public IBlockStateShadowMapProvider ShadowMapProvider { get; init; }
    public IBlockStateTintIndexMapProvider TintIndexMapProvider { get; init; }
    public UnitVector3D SunVector { get; }

    public Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStates);
}
