/*
 * Holds one rendered shadow map as a per-pixel payload in one of three forms (a bit per pixel, an
 * alpha byte per pixel, or a full colour per pixel), together with a matching per-pixel occluder
 * depth array and the projection values that produced it: ray direction, resolution, bounds and
 * the two basis vectors. The constructor checks that only the payload for the chosen mode is
 * supplied and that its length equals the depth array length. GetColor then turns whichever
 * payload is present into an Rgba32 for a pixel index.
 */
using System.Collections;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public class BlockModelShadowMap
{
    public BlockModelShadowMap(
        BlockModelShadowMapMode mode,
        BitArray? bits,
        byte[]? alpha,
        Rgba32[]? colors,
        float[] occluderDepths,
        MathNet.Spatial.Euclidean.UnitVector3D rayVector,
        int resolution,
        double minX,
        double maxX,
        double minY,
        double minZ,
        MathNet.Spatial.Euclidean.Vector3D basisU,
        MathNet.Spatial.Euclidean.Vector3D basisV)
    {
        // Every guard needs exactly one non-null array, and it must be the one that belongs to the
        // mode. For example, Alpha mode with a non-null bits array falls through to the throwing
        // arm.
        int payloadLength = mode switch
        {
            BlockModelShadowMapMode.Bitmask when bits is not null && alpha is null && colors is null => bits.Length,
            BlockModelShadowMapMode.Alpha when bits is null && alpha is not null && colors is null => alpha.Length,
            BlockModelShadowMapMode.Color when bits is null && alpha is null && colors is not null => colors.Length,
            _ => throw new ArgumentException(
                "The shadow map must contain exactly the payload required by its mode.", nameof(mode)),
        };

        // Because of this check, PixelCount, which is read from OccluderDepths.Length, also gives
        // the payload length for every mode.
        if (occluderDepths.Length != payloadLength)
            throw new ArgumentException(
                "Depth map size must match the shadow map payload size.", nameof(occluderDepths));

        Mode = mode;
        Bits = bits;
        AlphaValues = alpha;
        Colors = colors;
        OccluderDepths = occluderDepths;
        RayVector = rayVector;
        Resolution = resolution;
        MinX = minX;
        MaxX = maxX;
        MinY = minY;
        _minZ = minZ;
        BasisU = basisU;
        BasisV = basisV;
    }

    public BlockModelShadowMapMode Mode { get; }
    public BitArray? Bits { get; }
    public byte[]? AlphaValues { get; }
    public Rgba32[]? Colors { get; }
    public int PixelCount => OccluderDepths.Length;
    public float[] OccluderDepths { get; }
    public MathNet.Spatial.Euclidean.UnitVector3D RayVector { get; }
    public int Resolution { get; }
    public double MinX { get; }
    public double MaxX { get; }
    public double MinY { get; }
    private readonly double _minZ;
    public MathNet.Spatial.Euclidean.Vector3D BasisU { get; }
    public MathNet.Spatial.Euclidean.Vector3D BasisV { get; }

    public Rgba32 GetColor(int index)
    {
        // A set bit becomes opaque black and a clear bit becomes default, with every channel zero,
        // so it is fully transparent. Alpha mode returns black with the stored alpha. An index
        // outside the array throws from the array access.
        return Mode switch
        {
            BlockModelShadowMapMode.Bitmask => Bits![index] ? new Rgba32(0, 0, 0, 255) : default,
            BlockModelShadowMapMode.Alpha => new Rgba32(0, 0, 0, AlphaValues![index]),
            BlockModelShadowMapMode.Color => Colors![index],
            _ => throw new ArgumentOutOfRangeException(nameof(Mode)),
        };
    }
}
