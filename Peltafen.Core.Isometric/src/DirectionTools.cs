/*
 * Maps a vector to the Direction of its largest-magnitude axis, with the sign choosing between the
 * two faces on that axis.
 */
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.Isometric;

public static class DirectionTools
{
    public static Direction GetDirectionFromNormal(Vector3D normal)
    {
        double x = normal.X;
        double y = normal.Y;
        double z = normal.Z;

        double absX = Math.Abs(x);
        double absY = Math.Abs(y);
        double absZ = Math.Abs(z);

        // La composante dominante détermine l'axe principal de la normale.
        if (absX >= absY && absX >= absZ)
        {
            // Ties go to X before Y and to Y before Z, so a zero vector lands here and yields
            // West.
            return x > 0 ? Direction.East : Direction.West;
        }
        else if (absY >= absX && absY >= absZ)
        {
            return y > 0 ? Direction.Up : Direction.Down;
        }
        else
        {
            return z > 0 ? Direction.South : Direction.North;
        }
    }
}
