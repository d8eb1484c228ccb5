/*
 * Builds a context from a caller's model, params and quads providers, then constructs the image
 * and map providers over them with one sprite size and sun vector. The combined provider is built
 * last, from the context itself. EnsureGeneratedAsync drives the providers in the order they were
 * wired: source providers first, derived ones next, the combined one last. The shadow map provider
 * exists only when a shadow map mode is given.
 */
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using System.Threading.Tasks;
using System;

namespace Peltafen.Core.Isometric;

public class IsometricContext : IIsometricContext
{
    public Size SpriteSize { get; }
    public IBlockStateModelProvider ModelProvider { get; }
    public IBlockStateParamsProvider ParamsProvider { get; }
    public IBlockStateImageProvider ImageProvider { get; }
    public IBlockStateQuadsProvider QuadsProvider { get; }
    public IBlockStateCombinedImageProvider CombinedProvider { get; }
    public IBlockStateAmbientOcclusionMapProvider AmbientOcclusionMapProvider { get; init; }
    public IBlockStateHitTestMapProvider HitTestMapProvider { get; init; }
    public IBlockStateIlluminationMapProvider IlluminationMapProvider { get; init; }
    public IBlockStateShadowMapProvider ShadowMapProvider { get; init; }
    public IBlockStateTintIndexMapProvider TintIndexMapProvider { get; init; }
    public UnitVector3D SunVector { get; }

    /// <summary>
    /// renderParams and flatShadingStyle are not stored; they are only passed into the providers
    /// created here, and flatShadingStyle reaches the image provider alone.
    /// </summary>
    public IsometricContext(
        Size spriteSize,
        IBlockStateModelProvider modelProvider,
        IBlockStateParamsProvider paramsProvider,
        IBlockStateQuadsProvider quadsProvider,
        IsometricRenderParams renderParams,
        UnitVector3D sunVector,
        FlatShadingStyle flatShadingStyle,
        BlockModelShadowMapMode? shadowMapMode)
    {
        SpriteSize = spriteSize;
        SunVector = sunVector;

        ModelProvider = modelProvider;
        ParamsProvider = paramsProvider;
        QuadsProvider = quadsProvider;

        ImageProvider = new BlockStateImageProvider(
            renderParams: renderParams,
            size: SpriteSize,
            blockStateModelProvider: ModelProvider,
            flatShadingStyle: flatShadingStyle,
            sunVector: SunVector,
            blockStateQuadsProvider: QuadsProvider);

        // A null shadowMapMode leaves ShadowMapProvider null, which EnsureGeneratedAsync checks
        // before use. This is the only derived provider that is also handed the params provider.
        ShadowMapProvider = shadowMapMode == null ? null : new BlockStateShadowMapProvider(
            sunVector: SunVector, 
            shadowMapMode: shadowMapMode.Value,
            blockStateModelProvider: ModelProvider,
            blockStateParamsProvider: ParamsProvider,
            blockStateQuadsProvider: QuadsProvider);


        AmbientOcclusionMapProvider = new BlockStateAmbientOcclusionMapProvider(
            renderParams: renderParams,
            size: SpriteSize,
            blockStateModelProvider: ModelProvider,
            blockStateQuadsProvider: QuadsProvider);

        HitTestMapProvider = new BlockStateHitTestMapProvider(
            renderParams: renderParams,
            size: SpriteSize,
            blockStateModelProvider: ModelProvider,
            blockStateQuadsProvider: QuadsProvider);

        IlluminationMapProvider = new BlockStateIlluminationMapProvider(
            renderParams: renderParams,
            size: SpriteSize,
            blockStateModelProvider: ModelProvider,
            sunVector: SunVector,
            blockStateQuadsProvider: QuadsProvider);

        // modelProvider is the constructor argument, the same reference already stored in
        // ModelProvider.
        TintIndexMapProvider = new BlockStateTintIndexMapProvider(
            renderParams: renderParams,
            size: SpriteSize,
            blockStateModelProvider: modelProvider,
            blockStateQuadsProvider: QuadsProvider);

        // Created after every other property is assigned, so anything it reads from this context
        // is already set.
        CombinedProvider = new BlockStateCombinedImageProvider(this);
    }

    public async Task EnsureGeneratedAsync(ReadOnlyMemory<int> blockStates)
    {
        // Each provider is awaited in turn, never concurrently, so one starts only after the
        // previous finishes. ConfigureAwait(false) keeps continuations off the caller's
        // synchronization context.
        await ModelProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        await ParamsProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        await QuadsProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        await ImageProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        // Only the init-settable providers are null-checked: an initializer may set them to null,
        // and ShadowMapProvider starts null without a mode. ImageProvider is get-only and always
        // built.
        if (AmbientOcclusionMapProvider != null) await AmbientOcclusionMapProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        if (HitTestMapProvider != null) await HitTestMapProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        if (IlluminationMapProvider != null) await IlluminationMapProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        if (ShadowMapProvider != null) await ShadowMapProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        if (TintIndexMapProvider != null) await TintIndexMapProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
        // Runs last, after every provider built before it in the constructor has been prepared.
        await CombinedProvider.EnsureGeneratedAsync(blockStates).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds nothing of its own to release, so disposing the context leaves every provider
    /// untouched.
    /// </summary>
    public void Dispose()
    {
    }
}
