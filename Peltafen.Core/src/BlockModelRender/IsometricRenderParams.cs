/*
 * Bundles the scale and view orientation of an isometric render with the projection built from
 * them. The public constructor derives an axonometric projection from pitch and yaw, while
 * CreateCabinet builds a cabinet projection from the view angle and two recession factors.
 */
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.BlockModelRender;

public class IsometricRenderParams
{
    public IsometricRenderParams(double scale, double pitch, double yaw, int viewAngle)
    {
        Scale = scale;
        Pitch = pitch;
        Yaw = yaw;
        ViewAngle = viewAngle;
        Projection = IsometricProjection.CreateAxonometric(Pitch, Yaw);
    }
    private IsometricRenderParams(double scale, int viewAngle, IsometricProjection projection)
    {
        Scale = scale;
        Pitch = 0.0;
        // Yaw holds the view angle in radians, so 90 gives π/2, and pitch stays zero for cabinet
        // projections.
        Yaw = viewAngle * Math.PI / 180.0;
        ViewAngle = viewAngle;
        Projection = projection;
    }
    public static IsometricRenderParams CreateCabinet(double scale = 1.0, int viewAngle = 0, double recessionX = 0.5, double recessionY = 0.5)
        => new(scale, viewAngle, IsometricProjection.CreateCabinet(viewAngle, recessionX, recessionY));

    public double ViewAngle { get; }

    public double Scale { get; }

    public double Pitch { get; }

    public double Yaw { get; }

    public IsometricProjectionKind ProjectionKind => Projection.Kind;

    public IsometricProjection Projection { get; }
}
