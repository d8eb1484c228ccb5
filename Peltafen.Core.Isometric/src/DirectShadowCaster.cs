using System;
using System.Buffers.Text;
using System.Numerics;
using System.Runtime.CompilerServices;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Shadows;
using Peltafen.Geometry;

namespace Peltafen.Core.Isometric;

public class DirectShadowCaster
{
	private bool _opacitySmoothing;
	private WorldMetrics _worldMetrics;
	private readonly IBlockStateShadowMapProvider _shadowMapProvider;
	private readonly UnitVector3D _sunVector;
	private readonly int _maxY;

	public DirectShadowCaster(UnitVector3D sunVector, int maxY, bool opacitySmoothing, WorldMetrics worldMetrics, IBlockStateShadowMapProvider shadowMapProvider)
	{
		_sunVector = sunVector;
		_opacitySmoothing = opacitySmoothing;
		_worldMetrics = worldMetrics;
		_shadowMapProvider = shadowMapProvider;
		_maxY = maxY;
	}

	/// <summary>
	/// Returns per-channel light from 1 (unfiltered) down to 0, multiplied by each filter met on
	/// the way to the sun.
	/// </summary>
	public Vector3 GetLight(BlockPoint3D blockPoint, Point3D groundPoint, IShadowMap shadowMap)
	{
		// Start with full, unfiltered light.
		Vector3 light = new Vector3(1, 1, 1);
		// The sentinels make the first sample load its chunk's elevation.
		int cmaxY = int.MinValue;
		int cx = int.MinValue; // Chunk X.
		int cz = int.MinValue; // Chunk Z.

		// The search height is relative to the block, not absolute.
		int traversalMaxY = blockPoint.Y + _maxY;
		int shadowMaxY = shadowMap.MaxElevation;

		// Touched corner neighbours get zero distance, so only a fully opaque neighbour changes
		// the light; cells above traversalMaxY are skipped.
		bool CheckTouchedBlock(int tx, int ty, int tz) =>
			ty <= traversalMaxY && CheckBlock(tx, ty, tz, 0, blockPoint, groundPoint, shadowMap, shadowMaxY, ref cx, ref cz, ref cmaxY, ref light);

		// Voxel traversal along the ray towards the sun.

		double x = groundPoint.X;
		double y = groundPoint.Y;
		double z = groundPoint.Z;

		double dx = _sunVector.X;
		double dy = _sunVector.Y;
		double dz = _sunVector.Z;

		// With only maxY as a bound, the ray must point upwards.
		if (dy <= 0)
			throw new ArgumentOutOfRangeException(nameof(_sunVector), "With only maxY as a bound, the ray must point upward (Y > 0).");

		int vx = InitialCell(x, dx);
		int vy = InitialCell(y, dy);
		int vz = InitialCell(z, dz);

		// Initialize the step sizes that take the ray to the next cell triple along the axes.

		int stepX, stepY, stepZ;
		double tMaxX, tMaxY, tMaxZ;
		double tDeltaX, tDeltaY, tDeltaZ;

		InitAxis(x, dx, vx, out stepX, out tMaxX, out tDeltaX);
		InitAxis(y, dy, vy, out stepY, out tMaxY, out tDeltaY);
		InitAxis(z, dz, vz, out stepZ, out tMaxZ, out tDeltaZ);

		// Walk the ray until it is blocked or exits the search region.

		if (vy <= traversalMaxY)
		{
			double previousT = 0;
			while (true)
			{
				double tNext = Min3(tMaxX, tMaxY, tMaxZ);

				// No axis ever advances.
				if (double.IsPositiveInfinity(tNext))
					break;

				// Some (or all) axes may be crossed at once.
				double epsilon = 1e-6 * Math.Max(1, Math.Abs(tNext));
				bool crossX = tMaxX <= tNext + epsilon;
				bool crossY = tMaxY <= tNext + epsilon;
				bool crossZ = tMaxZ <= tNext + epsilon;

				// Length of the ray within the current cell, relative to a diagonal step.
				double travelledDistance = crossY && !crossX && !crossZ && vy + stepY > traversalMaxY
					? 0
					: (tNext - previousT) / 1.4142135623730951; // sqrt(2)

				if (CheckBlock(vx, vy, vz, travelledDistance, blockPoint, groundPoint, shadowMap, shadowMaxY, ref cx, ref cz, ref cmaxY, ref light))
					break;

				// When several axes are crossed at once, also check the neighbors the ray touches at the corner.
				if (crossX)
				{
					int nextX = vx + stepX;
					if (crossY)
					{
						int nextY = vy + stepY;
						if (CheckTouchedBlock(nextX, vy, vz) || (nextY <= traversalMaxY && CheckTouchedBlock(vx, nextY, vz)))
							break;

						if (crossZ)
						{
							int nextZ = vz + stepZ;
							if (CheckTouchedBlock(nextX, nextY, vz) || CheckTouchedBlock(vx, vy, nextZ) || CheckTouchedBlock(nextX, vy, nextZ))
								break;

							if (nextY <= traversalMaxY && CheckTouchedBlock(vx, nextY, nextZ))
								break;
						}
					}
					else if (crossZ)
					{
						int nextZ = vz + stepZ;
						if (CheckTouchedBlock(nextX, vy, vz) || CheckTouchedBlock(vx, vy, nextZ))
							break;
					}
				}
				else if (crossY && crossZ)
				{
					int nextY = vy + stepY;
					int nextZ = vz + stepZ;
					if ((nextY <= traversalMaxY && CheckTouchedBlock(vx, nextY, vz)) || CheckTouchedBlock(vx, vy, nextZ))
						break;
				}

				if (crossX)
				{
					vx += stepX;
					tMaxX += tDeltaX;
				}

				if (crossY)
				{
					vy += stepY;
					tMaxY += tDeltaY;
				}

				if (crossZ)
				{
					vz += stepZ;
					tMaxZ += tDeltaZ;
				}

				// Axes advance after their checks, so the cell above the bound is never sampled.
				if (vy > traversalMaxY)
					break;

				previousT = tNext;
			}
		}

		return light;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private bool CheckBlock(int x, int y, int z, double travelledDistance, BlockPoint3D blockPoint, Point3D groundPoint, IShadowMap shadowMap, int shadowMaxY, ref int cx, ref int cz, ref int cmaxY, ref Vector3 light)
	{
		// Filter points that are on the same block, can't be shadowed by itself.
		if (x == blockPoint.X && y == blockPoint.Y && z == blockPoint.Z)
			return false;

		// Stop above the world shadow map's maximum elevation.
		if (y > shadowMaxY)
			return true;

		// Stop if the shadow map has no data here.
		if (!shadowMap.IsAvailable(x, z, y))
			return true;

		// Cache the maximum elevation per chunk, so samples within the same chunk don't query it again.
		int currentChunkX = (int)Math.Floor((double)x / _worldMetrics.BlocksPerChunk);
		int currentChunkZ = (int)Math.Floor((double)z / _worldMetrics.BlocksPerChunk);
		if (cx != currentChunkX || cz != currentChunkZ)
		{
			// Update chunk maximum Y.
			cx = currentChunkX;
			cz = currentChunkZ;
			// With no elevation for the chunk, every y exceeds int.MinValue, so the chunk never
			// shadows.
			cmaxY = shadowMap.GetMaxElevation(new ChunkPoint(currentChunkX, currentChunkZ)) ?? int.MinValue;
		}

		if (y > cmaxY)
			return false; // Outside the chunk top, can't be shadowed by anything in this chunk.

		// Check if a non-air block exists at this point, don't render shadows from blockless vectors.
		if (shadowMap.IsHit(x, z, y, out int blockStateIndex) == 0)
			return false;

		// A negative state index is treated as casting no shadow.
		if (blockStateIndex < 0)
			return false;

		// This point is occupied by a block state which may or may not have a shadow map for a particular ray vector.
		// If none's present, assume no shadow.
		BlockModelShadowMap? blockModelShadowMap = _shadowMapProvider?.GetItem(blockStateIndex)?[0];
		if (blockModelShadowMap is null)
			return false;

		// Check the block model shadow map given the parameters.
		Rgba32 color = BlockModelShadowMapGenerator.CheckShadowMap(blockModelShadowMap, groundPoint, x, y, z);
		// A fully opaque texel blocks all light and ends the ray.
		if (color.A == 255)
		{
			light = new Vector3(0, 0, 0);
			return true;
		}

		// Attenuate the current light value by the shadow color.
		Vector4 filter = color.ToVector4();

		// Scale the filter's opacity by the distance travelled through the block.
		filter.W *= (float)travelledDistance;

		// Attenuate the existing drawn light source light by this shadow casting filter.
		light = ColorLighting.GetFilteredLight(light, filter);

		// Stop early if sufficiently dark.
		return light.X < 0.00390625f && light.Y < 0.00390625f && light.Z < 0.00390625f;
	}

	// Computes the step direction, the distance to the first cell boundary and the distance between boundaries along one axis.
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void InitAxis(double p, double dir, int cell, out int step, out double tMax, out double tDelta)
	{
		// With p = 2.25, dir = 0.5 in cell 2: tMax = (3 - 2.25) / 0.5 = 1.5, tDelta = 2.
		if (dir > 0)
		{
			step = 1; // moving in +d as the ray advances
			tDelta = 1.0 / dir; // time to advance one full cell
			tMax = (cell + 1 - p) / dir; // time to first boundary
		}
		else if (dir < 0)
		{
			step = -1; // moving in -d as the ray advances
			tDelta = -1.0 / dir; // time to advance one full cell
			tMax = (cell - p) / dir; // time to first boundary, guaranteed > 0
		}
		else
		{
			step = 0; // direction is always within the cell
			tDelta = double.PositiveInfinity; // never crosses, use infinity so it never wins Min3
			tMax = double.PositiveInfinity;
		}
	}

	/// <summary>
	/// A ray leaving an exact boundary in the negative direction starts in the lower cell: p = 3.0
	/// with dir &lt; 0 gives cell 2.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int InitialCell(double p, double dir)
	{
		// If dir >= 0, or if p lies strictly inside a cell, starting cell is just floor(p) (can be negative).
		int floor = FastFloor(p);
		// Only need to adjust when moving in the negative direction from a cell boundary.
		if (dir < 0 && p == floor)
			return floor - 1;
		return floor;
	}

	/// <summary>
	/// The cast truncates toward zero, so negatives need one less: -1.5 gives -1, then -2.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static int FastFloor(double p)
	{
		int t = (int)p;
		return p < t ? t - 1 : t;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static double Min3(double a, double b, double c)
	{
		return a < b ? (a < c ? a : c) : (b < c ? b : c);
	}
}
