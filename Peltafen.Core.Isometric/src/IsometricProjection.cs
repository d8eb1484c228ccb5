/*
 * Defines a parallel projection by three axes: U for screen right, V for screen up and W for
 * depth. ProjectX and ProjectY are dot products with U and V. UnprojectHorizontal inverts them for
 * a point whose world height is known. CreateAxonometric and CreateCabinet build the axes from
 * angles.
 */
using System;
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.Isometric;

/// <summary>
/// Projection parallèle utilisée pour le rendu isométrique.
/// </summary>
public readonly struct IsometricProjection
{
    private readonly IsometricProjectionKind _kind;
    private IsometricProjection(IsometricProjectionKind kind, Vector3D u, Vector3D v, Vector3D w)
    {
        _kind = kind;
        U = u;
        V = v;
        W = w;
    }

    public Vector3D U { get; }
    public Vector3D V { get; }
    public Vector3D W { get; }

    /// <summary>
    /// Determinant of the 2x2 system formed by the X and Z parts of U and V; it is zero when a
    /// horizontal plane cannot be inverted.
    /// </summary>
    public double HorizontalDeterminant => U.X * V.Z - U.Z * V.X;

    public double ProjectX(double x, double y, double z)
        => x * U.X + y * U.Y + z * U.Z;

    public double ProjectY(double x, double y, double z)
        => x * V.X + y * V.Y + z * V.Z;

    /// <summary>
    /// Removes the known height's contribution from both screen coordinates, then solves for x and
    /// z with Cramer's rule. It throws when the determinant is within 1e-12 of zero.
    /// </summary>
    public (double X, double Z) UnprojectHorizontal(double projectedX, double projectedY, double y)
    {
        double adjustedX = projectedX - y * U.Y;
        double adjustedY = projectedY - y * V.Y;
        double determinant = HorizontalDeterminant;

        if (Math.Abs(determinant) < 1e-12)
            throw new InvalidOperationException("The projection cannot be inverted on a horizontal plane.");

        double x = ((adjustedX * V.Z) - (adjustedY * U.Z)) / determinant;
        double z = ((U.X * adjustedY) - (V.X * adjustedX)) / determinant;
        return (x, z);
    }

    public static IsometricProjection CreateAxonometric(double elevationAngle, double yawAngle)
    {
        var cos0 = Math.Cos(elevationAngle);
        var sin0 = Math.Sin(elevationAngle);
        var cos90 = Math.Cos(yawAngle);
        var sin90 = Math.Sin(yawAngle);

        // The three axes are orthonormal; for example, yaw 0 and elevation 0 give U (1,0,0), V
        // (0,1,0) and W (0,0,-1).
        var u = new Vector3D(cos90, 0, -sin90);
        var v = new Vector3D(-sin90 * sin0, cos0, -cos90 * sin0);
        var w = new Vector3D(-sin90 * cos0, -sin0, -cos90 * cos0);
        return new IsometricProjection(IsometricProjectionKind.Axonometric, u, v, w);
    }

    public static IsometricProjection CreateCabinet(int faceAzimuth, double recessionX = .5, double recessionY = .5)
    {
        if (!double.IsFinite(recessionX))
            throw new ArgumentOutOfRangeException(nameof(recessionX));

        if (!double.IsFinite(recessionY))
            throw new ArgumentOutOfRangeException(nameof(recessionY));

        // The azimuth is in degrees. The recession values become the Y parts of U and V, so height
        // shifts the screen position; for example, azimuth 0 gives U (1,0.5,0) and V (0,0.5,-1).
        var faceAzimuthRadians = faceAzimuth * double.Pi / 180;
        var cos = Math.Cos(faceAzimuthRadians);
        var sin = Math.Sin(faceAzimuthRadians);
        var u = new Vector3D(cos, recessionX, -sin);
        var v = new Vector3D(-sin, recessionY, -cos);
        var raw = u.CrossProduct(v);
        // W is the normalized negated cross product of U and V, so it is perpendicular to both
        // but, unlike the axonometric case, U and V are not unit length.
        var w = new Vector3D(-raw.X, -raw.Y, -raw.Z).Normalize().ToVector3D();
        return new IsometricProjection(IsometricProjectionKind.Cabinet, u, v, w);
    }
}
