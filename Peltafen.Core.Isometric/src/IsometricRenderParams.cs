/*
 * Holds the view settings for rendering a block sprite and derives the projection and sprite size
 * from them. The public constructor builds an axonometric projection from the pitch and yaw it is
 * given. CreateCabinet instead uses the private constructor with pitch 0, a yaw taken from the
 * view angle, and a cabinet projection.
 */
using SixLabors.ImageSharp;

namespace Peltafen.Core.Isometric;

public class IsometricRenderParams
{
    public IsometricRenderParams(double scale, double pitch, double yaw, int viewAngle)
    {
        Scale = scale;
        Pitch = pitch;
        Yaw = yaw;
        ViewAngle = viewAngle;
        Projection = IsometricProjection.CreateAxonometric(Pitch, Yaw);
        // Runs last because CalculateImageSize receives this, so Scale, Projection and the angles
        // must already be assigned.
        SpriteSize = IsometricBlockModelRenderer.CalculateImageSize(this);
    }

    public Size SpriteSize { get; }

    private IsometricRenderParams(double scale, int viewAngle, IsometricProjection projection)
    {
        Scale = scale;
        Pitch = 0;
        // Converts whole degrees to radians, so 90 becomes π/2.
        Yaw = viewAngle * Math.PI / 180;
        ViewAngle = viewAngle;
        Projection = projection;
        // Must follow the assignments above for the same reason as in the public constructor.
        SpriteSize = IsometricBlockModelRenderer.CalculateImageSize(this);
    }

    public static IsometricRenderParams CreateCabinet(double scale = 1, int viewAngle = 0, double obliqueX = 0.5,
        double obliqueZ = 0.5)
    {
        return new IsometricRenderParams(scale, viewAngle,
            IsometricProjection.CreateCabinet(viewAngle, obliqueX, obliqueZ));
    }

    public double ViewAngle { get; }
    public double Scale { get; }
    public double Pitch { get; }
    public double Yaw { get; }
    public IsometricProjection Projection { get; }
}
