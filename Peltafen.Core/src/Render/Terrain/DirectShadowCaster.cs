using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Core.BlockModelRender;
using Peltafen.Geometry;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Render.Terrain
{
    /// <summary>
    /// Walks a ray from a ground point toward the sun through the block grid and filters white
    /// light through partly opaque block models. A fully opaque hit makes the light black.
    /// </summary>
    public class DirectShadowCaster
    {
        private bool _opacitySmoothing;
        private WorldMetrics _worldMetrics;
        private readonly IBlockModelShadowMapSource _shadowMapSource;
        private readonly UnitVector3D _sunVector;
        private readonly short _maxY;
        private const double Sqrt2 = 1.4142135623730951;

        public DirectShadowCaster(UnitVector3D sunVector, short maxY, bool opacitySmoothing, WorldMetrics worldMetrics, IBlockModelShadowMapSource shadowMapSource)
        {
            _sunVector = sunVector;
            _opacitySmoothing = opacitySmoothing;
            _worldMetrics = worldMetrics;
            _shadowMapSource = shadowMapSource;
            _maxY = maxY;
        }

        /// <summary>
        /// Returns (1, 1, 1) when nothing along the ray filters the light.
        /// </summary>
        public Vector3 GetLight(BlockPoint3D blockPoint, Point3D groundPoint, IShadowMap shadowMap)
        {
            Vector3 finalLight = new Vector3(1, 1, 1);

            // cx, cz and cmaxY cache one chunk's max elevation across CheckBlock calls. Starting
            // at int.MinValue forces a lookup on the first cell.
            int cmaxY = int.MinValue;
            int cx = int.MinValue;
            int cz = int.MinValue;

            // The walk never goes more than _maxY blocks above the starting block.
            int traversalMaxY = blockPoint.Y + _maxY;
            int shadowMaxY = shadowMap.MaxElevation;

            // ---------- Per-cell evaluation ----------

            bool CheckTouchedBlock(int touchedX, int touchedY, int touchedZ)
            {
                // Out-of-height blocks cannot matter; only sample in-height blocks.
                if (touchedY > traversalMaxY)
                    return false;
                return CheckBlock(touchedX, touchedY, touchedZ, 0, blockPoint, groundPoint, shadowMap, shadowMaxY, ref cx, ref cz, ref cmaxY, ref finalLight);
            }

            // ---------- Exact Amanatides-Woo 3D DDA traversal ----------
            double ox = groundPoint.X, oy = groundPoint.Y, oz = groundPoint.Z;
            double dirX = _sunVector.X, dirY = _sunVector.Y, dirZ = _sunVector.Z;

            // Strictly-upward rays are expected, which removes every
            // division-by-zero / negative-time / precision edge case: on the axis
            // with the smallest tMax, every lookahead neighbour is never nearer.
            if (dirY <= 0)
                throw new ArgumentOutOfRangeException(nameof(_sunVector), "With only maxY as a bound, the ray must point upward (Y > 0).");

            int cellX = InitialCell(ox, dirX);
            int cellY = InitialCell(oy, dirY);
            int cellZ = InitialCell(oz, dirZ);

            // Per axis: step to the neighbour, parametric time at which the ray
            // crosses the first boundary plane, and the per-cell time interval.
            InitAxis(ox, dirX, cellX, out int stepX, out double tMaxX, out double tDeltaX);
            InitAxis(oy, dirY, cellY, out int stepY, out double tMaxY, out double tDeltaY);
            InitAxis(oz, dirZ, cellZ, out int stepZ, out double tMaxZ, out double tDeltaZ);

            // Top boundary: the starting block is (0, 0, 0) and maximum-Y blocks
            // are never occluded, so neither is anything opaque beyond this ray.
            if (cellY <= traversalMaxY)
            {
                double tExit = 0;

                while (true)
                {
                    // least-upper bound of the next boundary crossings
                    double tNext = Min3(tMaxX, tMaxY, tMaxZ);
                    if (double.IsPositiveInfinity(tNext))
                        break; // vertical ray, no in-height block to test

                    // exact ties at edges/corners detected without assuming exact binary equality
                    double tieEpsilon = 1e-6 * Math.Max(1.0, Math.Abs(tNext));
                    bool stepX2 = tMaxX <= tNext + tieEpsilon;
                    bool stepY2 = tMaxY <= tNext + tieEpsilon;
                    bool stepZ2 = tMaxZ <= tNext + tieEpsilon;

                    // ---------- Opacity smoothing ----------
                    // travelTime is the ray segment length traversed inside the current
                    // axis-aligned unit cell. The current cell spans [exit, tNext] in ray
                    // parameter time, so travelTime = tNext - tExit. For a non-axis ray
                    // travelTime = segmentLength / sqrt2. Vertically soft for horizontal rays,
                    // horizontally soft for vertical rays; the vertical travelTime is zero
                    // when stepping in Y.
                    var travelTime = stepY2 && !stepX2 && !stepZ2 && cellY + stepY > traversalMaxY
                        ? 0 // vertical step through a square will want to travel its full block length instead
                        : (tNext - tExit) / Sqrt2;

                    // ---------- Resolve the cell about to be entered ----------
                    // Standard Amanatides-Woo access, plus: at exact ties
                    // (edge/corner crossings) the neighbour cells of every combination
                    // of the crossing axes. centerBlock is in-bounds and non-opaque
                    // here, so the neighbours of a partial in-plane combination are
                    // still within the aboveY limit (which is nonnegative).
                    if (CheckBlock(cellX, cellY, cellZ, travelTime, blockPoint, groundPoint, shadowMap, shadowMaxY, ref cx, ref cz, ref cmaxY, ref finalLight))
                        break;

                    // At a tie the ray grazes an edge or corner, so the side cells it touches are
                    // tested too. They get travelTime 0, so their alpha is zeroed, but a fully
                    // opaque one still makes the light black.
                    if (stepX2)
                    {
                        // axis 0 alone: the two face-across neighbours 
                        int aheadX = cellX + stepX;
                        if (stepY2)
                        {
                            int aheadY = cellY + stepY;
                            if (CheckTouchedBlock(aheadX, cellY, cellZ) ||
                                (aheadY <= traversalMaxY && CheckTouchedBlock(cellX, aheadY, cellZ)))
                                break;
                            if (stepZ2)
                            {
                                // 3-way tie: every non-center neighbour of the cube
                                int aheadZ = cellZ + stepZ;
                                if (CheckTouchedBlock(aheadX, aheadY, cellZ) ||
                                    CheckTouchedBlock(cellX, cellY, aheadZ) ||
                                    CheckTouchedBlock(aheadX, cellY, aheadZ))
                                    break;
                                if (aheadY <= traversalMaxY && CheckTouchedBlock(cellX, aheadY, aheadZ))
                                    break;
                            }
                        }
                        else if (stepZ2)
                        {
                            // axes 0,2 tie 
                            int aheadZ = cellZ + stepZ;
                            if (CheckTouchedBlock(aheadX, cellY, cellZ) || CheckTouchedBlock(cellX, cellY, aheadZ))
                                break;
                        }
                    }
                    else if (stepY2 && stepZ2)
                    {
                        // axes 1,2 tie alone
                        int aheadY = cellY + stepY;
                        int aheadZ = cellZ + stepZ;
                        // && binds tighter than ||, so the height check guards only the first
                        // test.
                        if (aheadY <= traversalMaxY && CheckTouchedBlock(cellX, aheadY, cellZ) ||
                            CheckTouchedBlock(cellX, cellY, aheadZ))
                            break;
                    }

                    // ---------- Advance ----------
                    if (stepX2)
                    {
                        cellX += stepX;
                        tMaxX += tDeltaX;
                    }
                    if (stepY2)
                    {
                        cellY += stepY;
                        tMaxY += tDeltaY;
                    }
                    if (stepZ2)
                    {
                        cellZ += stepZ;
                        tMaxZ += tDeltaZ;
                    }

                    if (cellY > traversalMaxY)
                        break; // exited over the max y boundary
                    // The boundary just crossed becomes the entry time of the next cell.
                    tExit = tNext;
                }
            }

            return finalLight;
        }

        // ---------- Per-cell evaluation ----------
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool CheckBlock(
            int x, int y, int z,
            double travelTime,
            BlockPoint3D blockPoint,
            Point3D groundPoint,
            IShadowMap shadowMap,
            int shadowMaxY,                  
            ref int cx, ref int cz, ref int cmaxY,
            ref Vector3 finalLight)
        {
            // The starting block is skipped so a surface does not shadow itself.
            if (x == blockPoint.X && y == blockPoint.Y && z == blockPoint.Z)
                return false;
            // Returning true ends the walk with the light unchanged, because nothing is stored
            // above the map.
            if (y > shadowMaxY)
                return true;                         
            if (!shadowMap.IsAvailable(x, z, y))
                return true;                       

            // The division is done in double with Math.Floor so negative coordinates find the
            // right chunk. With 16 blocks per chunk, x = -1 gives chunk -1, where integer division
            // would give 0.
            int chunkX = (int)Math.Floor(x / (double)_worldMetrics.BlocksPerChunk);
            int chunkZ = (int)Math.Floor(z / (double)_worldMetrics.BlocksPerChunk);
            if (cx != chunkX || cz != chunkZ)
            {
                cx = chunkX;
                cz = chunkZ;
                cmaxY = shadowMap.GetMaxElevation(new ChunkPoint(chunkX, chunkZ)) ?? int.MinValue;
            }
            // A cell above its chunk's highest block cannot be hit, but the walk continues.
            if (y > cmaxY)
                return false;                       

            if (shadowMap.IsHit(x, z, y, out int blockModelIndex) == 0)
                return false;
            if (blockModelIndex < 0)
                return false;
            var subModelShadows = _shadowMapSource?.GetItem(blockModelIndex);
            if (subModelShadows == null)
                return false;

            // Only the first sub-model's shadow is sampled.
            Rgba32 shadow = BlockModelRenderer.CheckShadowMap(subModelShadows[0], groundPoint, x, y, z);
            if (shadow.A == 255)
            {
                // full opacity stops ray at first hit
                finalLight = new Vector3(0, 0, 0);
                return true;
            }

            Vector4 lightFilter = shadow.ToVector4();
            // Scaling alpha by travelTime makes a longer pass through a translucent block filter
            // more.
            lightFilter.W *= (float)travelTime;
            finalLight = ColorLighting.GetFilteredLight(finalLight, lightFilter);

            // The walk stops once every channel is below 1/256, less than one 8-bit step.
            return finalLight.X < 1f / 256 &&
                   finalLight.Y < 1f / 256 &&
                   finalLight.Z < 1f / 256;
        }

        /// <summary>
        /// nextEntryTime is the ray time of the first boundary crossing, and entryInterval is the
        /// time per whole cell. For example, start 2.3 and direction 0.5 give step +1, first
        /// crossing 1.4 and interval 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitAxis(double start, double direction, int cell,
            out int step, out double nextEntryTime, out double entryInterval)
        {
            if (direction > 0)
            {
                step = 1;
                entryInterval = 1.0 / direction;
                nextEntryTime = (cell + 1 - start) / direction;
            }
            else if (direction < 0)
            {
                step = -1;
                entryInterval = -1.0 / direction;
                // Moving down, the boundary ahead is the cell's own lower face. Start 2.3 and
                // direction -0.5 give (2 - 2.3) / -0.5 = 0.6.
                nextEntryTime = (cell - start) / direction;
            }
            else
            {
                // An axis with zero direction never crosses a boundary. Infinite times keep Min3
                // from ever choosing it.
                step = 0;
                entryInterval = double.PositiveInfinity;
                nextEntryTime = double.PositiveInfinity;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int InitialCell(double coordinate, double direction)
        {
            int cell = FastFloor(coordinate);
            // A ray moving in the -direction from an exactly-on-boundary starting
            // coordinate is fully contained in the cell below; nudge it down one.
            return (direction < 0 && coordinate == cell) ? cell - 1 : cell;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int FastFloor(double value)
        {
            // The cast truncates toward zero, so negative fractions need one subtracted: -2.5
            // gives -3, while -3.0 stays -3.
            int truncated = (int)value;
            return value < truncated ? truncated - 1 : truncated;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Min3(double a, double b, double c)
        {
            return a < b ? (a < c ? a : c) : (b < c ? b : c);
        }
    }
}
