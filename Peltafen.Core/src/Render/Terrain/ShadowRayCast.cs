/*
 * Walks a ray from a ground point towards the sun through the integer block grid and yields the
 * cells it passes through, nearest first, each with the point where the ray reaches it.
 * GetIntersectedBlocks sets up three values for each axis: the step direction, the ray parameter t
 * of the next boundary crossing, and the t spacing between crossings. It then repeatedly advances
 * along whichever axis or axes cross first. Cells above maxY are not reported, and the walk stops
 * once the current Y cell passes maxY.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MathNet.Spatial.Euclidean;
using Peltafen.Geometry;

namespace Peltafen.Core.Render.Terrain
{
    public class ShadowRayCast
    {
        /// <summary>
        /// Ray-casting (Amanatides–Woo) through integer block space exiting the world
        /// at Y > <paramref name="maxY"/>.
        ///
        /// Returns pairs (block, entry point):
        ///   * block  — an integer cell touched by the ray at this ray step
        ///   * entry point  — the exact point where the ray crosses the cell boundary
        ///
        /// The first block is the cell containing <paramref name="groundPoint"/>.
        /// </summary>
        public static IEnumerable<(BlockPoint3D block,
            Point3D intersectedBlock)> GetIntersectedBlocks(
            Point3D groundPoint,
            UnitVector3D vectorTowardsSun,
            int maxY)
        {
            double x0 = groundPoint.X, y0 = groundPoint.Y, z0 = groundPoint.Z;
            double dx = vectorTowardsSun.X, dy = vectorTowardsSun.Y, dz = vectorTowardsSun.Z;

            // Requiring an upward ray guarantees that Y crossings keep coming, so the walk always
            // reaches the maxY exit.
            if (dy <= 0.0)
                throw new ArgumentOutOfRangeException(nameof(vectorTowardsSun),
                    "With only maxY as a bound, the ray must point upward (Y > 0).");

            // Current cell indices. For a negative direction, if the entry point is
            // exactly at a plane, the first crossing of that plane goes into the
            // neighbour cell on the negative side.
            int x = InitialCell(x0, dx);
            int y = InitialCell(y0, dy);
            int z = InitialCell(z0, dz);

            // Example: from (0.5, 10, 0.5) with direction (0.6, 0.8, 0), X gives step 1, tMax
            // (1-0.5)/0.6 ≈ 0.833 and tDelta ≈ 1.667. Y gives tMax 1/0.8 = 1.25 and tDelta 1.25. Z
            // has zero direction, so both of its values are infinite and Z never crosses.
            InitAxis(x0, dx, x, out int stepX, out double tMaxX, out double tDeltaX);
            InitAxis(y0, dy, y, out int stepY, out double tMaxY, out double tDeltaY);
            InitAxis(z0, dz, z, out int stepZ, out double tMaxZ, out double tDeltaZ);

            // Always report the entry cell.
            if (y <= maxY)
                yield return (new BlockPoint3D(x, y, z), groundPoint);

            while (true)
            {
                // Continuing the example, t ≈ 0.833 crosses X first and reports cell (1,10,0),
                // entered at (1, ≈10.667, 0.5). Next, t = 1.25 crosses Y into (1,11,0).
                double t = Min3(tMaxX, tMaxY, tMaxZ); // parametric t from point to sun
                if (double.IsPositiveInfinity(t))
                    yield break;

                double ix = x0 + t * dx, iy = y0 + t * dy, iz = z0 + t * dz;
                var entryPoint = new Point3D(ix, iy, iz);

                // Exact equality flags every axis that reaches a boundary at the same t, so a ray
                // through an edge or corner is handled as one combined step.
                bool crossX = tMaxX == t;
                bool crossY = tMaxY == t;
                bool crossZ = tMaxZ == t;

                // On a combined crossing, every neighbour cell sharing the crossed edge or corner
                // is reported with the same entry point, so cells the ray only touches there are
                // still tested. Each of those cells is checked against maxY by its own Y.
                if (crossX)
                {
                    var nx = x + stepX;
                    if (y <= maxY) yield return (new BlockPoint3D(nx, y, z), entryPoint);

                    if (crossY)
                    {
                        var ny = y + stepY;
                        if (ny <= maxY) yield return (new BlockPoint3D(x, ny, z), entryPoint);
                        if (ny <= maxY) yield return (new BlockPoint3D(nx, ny, z), entryPoint);

                        if (crossZ)
                        {
                            var nz = z + stepZ;
                            if (y <= maxY) yield return (new BlockPoint3D(x, y, nz), entryPoint);
                            if (y <= maxY) yield return (new BlockPoint3D(nx, y, nz), entryPoint);
                            if (ny <= maxY) yield return (new BlockPoint3D(x, ny, nz), entryPoint);
                            if (ny <= maxY) yield return (new BlockPoint3D(nx, ny, nz), entryPoint);
                        }
                    }
                    else if (crossZ)
                    {
                        var ny = z + stepZ;
                        if (y <= maxY) yield return (new BlockPoint3D(x, y, ny), entryPoint);
                        if (y <= maxY) yield return (new BlockPoint3D(nx, y, ny), entryPoint);
                    }
                }
                else if (crossY)
                {
                    var nx = y + stepY;
                    if (nx <= maxY) yield return (new BlockPoint3D(x, nx, z), entryPoint);

                    if (crossZ)
                    {
                        var ny = z + stepZ;
                        if (y <= maxY) yield return (new BlockPoint3D(x, y, ny), entryPoint);
                        if (nx <= maxY) yield return (new BlockPoint3D(x, nx, ny), entryPoint);
                    }
                }
                else // crossZ only
                {
                    var ny = z + stepZ;
                    if (y <= maxY) yield return (new BlockPoint3D(x, y, ny), entryPoint);
                }

                // Cell indices and next-crossing values advance only after all reports, because
                // the reports above use the pre-step indices.
                if (crossX)
                {
                    x += stepX;
                    tMaxX += tDeltaX;
                }

                if (crossY)
                {
                    y += stepY;
                    tMaxY += tDeltaY;
                }

                if (crossZ)
                {
                    z += stepZ;
                    tMaxZ += tDeltaZ;
                }

                // Y only rises, so once the current cell is above maxY no later cell can be at or
                // below it.
                if (y > maxY) yield break; // exit
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitAxis(double start, double dir, int cell,
            out int step, out double tMax, out double tDelta)
        {
            // tMax is the t at which the ray reaches the next boundary on this axis; tDelta is the
            // t needed to cross one full cell.
            if (dir > 0)
            {
                step = 1;
                tDelta = 1.0 / dir;
                tMax = (cell + 1 - start) / dir;
            }
            else if (dir < 0)
            {
                step = -1;
                tDelta = -1.0 / dir;
                // For a negative direction the next boundary is the cell's own lower face.
                // InitialCell keeps start above cell here, so tMax comes out positive.
                tMax = (cell - start) / dir;
            }
            else
            {
                step = 0;
                tDelta = double.PositiveInfinity;
                tMax = double.PositiveInfinity;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int InitialCell(double p, double dir)
        {
            // Example: p = 5.0 moving negative gives cell 4, whose lower face is plane 4, reached
            // at a positive t.
            var cell = FastFloor(p);
            // a point exactly on a cell boundary belongs to the lower cell
            // when moving in the negative direction.
            return dir < 0 && p == cell ? cell - 1 : cell;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int FastFloor(double x)
        {
            // A cast truncates toward zero, so negatives are corrected: -1.5 casts to -1 and,
            // being less than -1, becomes -2, while -2.0 stays -2.
            var i = (int)x;
            return x < i ? i - 1 : i;
        }

        /// <summary>
        /// On a tie, Min3 returns the same value as the tied inputs, which the == crossing checks
        /// rely on.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Min3(double a, double b, double c) =>
            a < b ? (a < c ? a : c) : (b < c ? b : c);
    }
}
