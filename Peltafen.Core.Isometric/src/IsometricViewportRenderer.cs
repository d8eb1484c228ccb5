/*
 * Draws a projected block view into a pixel buffer. Render works out, for each horizontal block
 * row, which X and Z blocks can land on screen, then hands each tile's water and block images to
 * ProcessBlockStateCombinedImage along with the color, depth, hit-test, water-depth and occlusion
 * buffers. Rows, Z layers and X lines are walked in directions set by the signs of the
 * projection's w vector, and a tile is skipped when the OccupationMap reports its rectangle
 * occupied. Rendering stops once the opaque pixel count reaches the image's pixel count. The other
 * helpers build a convex hull of X-Z points, test such a hull against a rectangle, and turn fine
 * hit-test offsets into world points.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Threading;
using Peltafen.Allocation;
using Peltafen.Common;
using Peltafen.Core.Shadows;
using Peltafen.Geometry;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public static partial class IsometricViewportRenderer
{
	/// <summary>
	/// The center arguments are in blocks and are multiplied by 16 to match the projection's units,
	/// and getBlockToRender receives (x, y, z) block coordinates. cx and cz bound the walked rows y
	/// inclusively; the loop ends on equality, so they need cx ≤ cz + 1. Example: cx = 0, cz = 3
	/// visits y = 0,1,2,3 when w.Y ≥ 0 and 3,2,1,0 when w.Y &lt; 0.
	/// </summary>
	public static void Render<TColor>(
		Span<TColor> destination,
		int destWidth,
		int destHeight,
		Span<short> depthMap,
		Span<float> hittestMap,
		Func<int, int, int, BlockToRender> getBlockToRender,
		double centerX,
		double centerY,
		double centerZ,
		int hittestAnchorBlockX,
		int hittestAnchorBlockY,
		int hittestAnchorBlockZ,
		bool useScreenAlignment,
		int cx,
		int cz,
		CancellationToken cancellationToken,
		IsometricRenderParams renderParams,
		IsometricViewportRendererOptions options,
		IShadowMap? shadowMap,
		DirectShadowCaster? shadowCaster) where TColor : unmanaged, IPixel<TColor>
	{
		cancellationToken.ThrowIfCancellationRequested();

		var opaquePixelCount = 0L;
		var totalPixels = (long)destWidth * destHeight;

		var projection = renderParams.Projection;

		var scale = renderParams.Scale;

		var w = projection.W;

		var u = projection.U;
		var v = projection.V;

		// The view center sits at the middle of the image when useScreenAlignment is set,
		// otherwise at pixel (0, 0).
		var basePixelX = destWidth / 2.0;
		var basePixelY = destHeight / 2.0;
		var origin = useScreenAlignment ? basePixelX : 0.0;
		var originY = useScreenAlignment ? basePixelY : 0.0;

		var sprite = renderParams.SpriteSize;

		// Pad the world-space bounds by half the sprite size so tiles whose
		// anchor is just outside the viewport are still drawn if they overlap.
		var spriteHalfX = sprite.Width / 2;
		var spriteHalfY = sprite.Height / 2;
		var padX = (double)spriteHalfX;
		var padY = (double)spriteHalfY;

		// Step signs: rows y follow w.Y, X lines follow w.X and Z layers follow w.Z, each −1 when
		// that component is negative.
		var uDirLineCoord = w.Y < 0 ? -1 : 1;
		var uDirLayerCoord = w.X < 0 ? -1 : 1;
		var vDirLayerCoord = w.Z < 0 ? -1 : 1;

		var startChunkZ = w.Y < 0
			? cz
			: cx;
		var endChunkZ = w.Y < 0
			? cx - 1
			: cz + 1;

		// Vector in 16-units-per-block space from the view center to the middle (8,8,8) of block
		// (0,0,0); its u and v projections give that block's unscaled screen offset, the base for
		// every tile position.
		var hittestAnchorToCenter =
			new Point3D(
				8.0, 8.0, 8.0)
			- new Point3D(
				centerX * 16.0,
				centerY * 16.0,
				centerZ * 16.0);

		var anchorScreenX = hittestAnchorToCenter.DotProduct(u);
		var anchorScreenY = hittestAnchorToCenter.DotProduct(v);

		// Water depth is tracked only when water is at least partly transparent and not cut to
		// zero visible depth; otherwise blockDepth stays an empty span and Clear on it does
		// nothing.
		var needWaterTracking = options.WaterTransparency > 0 &&
			(!options.WaterUseDepthLimit || options.WaterVisibleDepth != 0);

		using var occludeDepth = needWaterTracking
			? Allocator<byte>.Shared.Allocate(destWidth * destHeight)
			: null;
		var blockDepth = occludeDepth != null
			? occludeDepth.Memory.Span
			: default;

		blockDepth.Clear();

		using var occlusionColorArr = Allocator<Vector4>.Shared.Allocate(destWidth * destHeight);

		var occlusionColor = occlusionColorArr.Memory.Span;

		occlusionColor.Clear();

		// Disposed in the finally block, which also runs on the early return and when cancellation
		// throws.
		var occupationMap = new OccupationMap(destWidth, destHeight, 8);

		try
		{
			// Shadows need both a shadow map and a shadow caster.
			var usingShadows = shadowMap != null && shadowCaster != null;

			for (var y = startChunkZ; y != endChunkZ; y += uDirLineCoord)
			{
				double topScreenOffsetMin = double.MaxValue, topScreenOffsetMax = double.MinValue;
				double frontScreenOffsetMin = double.MaxValue, frontScreenOffsetMax = double.MinValue;
				// Vertical offset from the view center to the middle of row y; e.g. y = 64 and
				// centerY = 63.5 give 16.
				var height = (y + 0.5 - centerY) * 16.0;
				Span<double> xCorners = [
					-origin - padX,
					destWidth - origin + padX,
				];

				Span<double> zCorners = [
					-originY - padY,
					destHeight - originY + padY,
				];

				// Unprojects the four padded screen corners onto the plane at this row's height; x
				// takes the vertical bound and z the horizontal one, and the vertical one is
				// negated because pixel rows grow downward. The extreme world X and Z values bound
				// every block whose sprite could reach the viewport.
				foreach (var x in zCorners)
				foreach (var z in xCorners)
				{
					var unprojectedFloats = projection.UnprojectHorizontal(z / scale, -x / scale, height);
					var unprojectedDoubles = (unprojectedFloats.Item1, unprojectedFloats.Item2);
					var (uDot, vDot) = unprojectedDoubles;
					var worldX = centerX + uDot / 16.0;
					var worldZ = centerZ + vDot / 16.0;
					var topScreenOffset = worldX;
					var frontScreenOffset = worldZ;

					if (topScreenOffset < topScreenOffsetMin)
						topScreenOffsetMin = topScreenOffset;

					if (topScreenOffset > topScreenOffsetMax)
						topScreenOffsetMax = topScreenOffset;

					if (frontScreenOffset < frontScreenOffsetMin)
						frontScreenOffsetMin = frontScreenOffset;

					if (frontScreenOffset > frontScreenOffsetMax)
						frontScreenOffsetMax = frontScreenOffset;
				}
				
				// Floor maps world coordinates to block indices, so −0.3 becomes −1, not 0.
				var topMinX = (int)Math.Floor(topScreenOffsetMin);
				var topMaxX = (int)Math.Floor(topScreenOffsetMax);
				var frontMinZ = (int)Math.Floor(frontScreenOffsetMin);
				var frontMaxZ = (int)Math.Floor(frontScreenOffsetMax);

				// Start and one-past-end of the X walk; e.g. w.X < 0 with topMinX = 2 and topMaxX
				// = 5 visits 5, 4, 3, 2 and stops at 1. The Z layer bounds below follow w.Z the
				// same way.
				var lineN0 = uDirLayerCoord < 0
					? topMaxX
					: topMinX;

				var lineN1 = uDirLayerCoord < 0
					? topMinX - 1
					: topMaxX + 1;

				var layerN0 = vDirLayerCoord < 0
					? frontMaxZ
					: frontMinZ;

				var layerN1 = vDirLayerCoord < 0
					? frontMinZ - 1
					: frontMaxZ + 1;

				// Per-axis screen deltas.
				var screenHOffsetPerLine = 16.0 * u.X * scale;

				var screenHOffsetPerLayer = 16.0 * u.Z * scale;

				var screenHOffsetPerChunkZ = 16.0 * u.Y * scale;

				// Vertical deltas are negated because screen Y points down.
				var screenVOffsetPerLine = -(16.0 * v.X) * scale;
				var screenVOffsetPerLayer = -(16.0 * v.Z) * scale;
				var screenVOffsetPerChunkZ = -(16.0 * v.Y) * scale;

				// Screen position of block (0,0,0)'s middle; any tile center is this plus line, y
				// and layer times their per-axis deltas. Example: u.X = 0.5 and scale 2 move each
				// X step 16 pixels right.
				var rangeHOrigin = origin + anchorScreenX * scale;
				// Y is screen-down.
				var rangeVOrigin = originY - anchorScreenY * scale;

				var rangeHRowOrigin = rangeHOrigin + y * screenHOffsetPerChunkZ;
				var rangeVRowOrigin = rangeVOrigin + y * screenVOffsetPerChunkZ;

				for (var layer = layerN0; layer != layerN1; layer += vDirLayerCoord)
				{
					cancellationToken.ThrowIfCancellationRequested();

					// Origin of this layer's line-0 tile.
					var rangeHLayer = rangeHRowOrigin + layer * screenHOffsetPerLayer;
					var rangeVLayer = rangeVRowOrigin + layer * screenVOffsetPerLayer;

					for (var line = lineN0; line != lineN1; line += uDirLayerCoord)
					{
						var rangeH = rangeHLayer + line * screenHOffsetPerLine;
						var rangeV = rangeVLayer + line * screenVOffsetPerLine;

						var destPixelX = (int)Math.Round(rangeH);
						var destPixelY = (int)Math.Round(rangeV);

						var rightX = destPixelX - spriteHalfX;
						var upY = destPixelY - spriteHalfY;
						var tileRect = new IntRect(rightX, upY, sprite.Width, sprite.Height);
						var tileRight = tileRect.Right;
						var tileLeft = tileRect.Left;
						var tileBottom = tileRect.Bottom;
						var tileTop = tileRect.Top;

						// Skip tiles outside the viewport or already fully covered.
						if (tileRight <= 0 || tileLeft >= destWidth
							|| tileBottom <= 0 || tileTop >= destHeight
						    || occupationMap.IsOccupied(tileRect))
							continue;

						// Reached only by tiles that pass the viewport and occupancy checks.
						var block = getBlockToRender(line, y, layer);

						// A tile with no block image is skipped entirely, including any water
						// image it carries.
						if (block.BlockImage == null)
							continue;

						// Draw the water body first so that the block is painted over it.
						if (block.WaterImage != null)
						{
							ProcessBlockStateCombinedImage(
								destination,
								depthMap,
								hittestMap,
								blockDepth,
								occlusionColor,
								block.WaterImage,
								block.NeighborMap,
								block.EdgeNeighborMap,
								block.UseAmbientOcclusion,
								block.UseTopEdgeLight,
								new Rgba32(block.WaterTint).ToScaledVector4(),
								isWater: true,
								waterApplied: false,
								ref options,
								ref destHeight,
								ref destWidth,
								ref hittestAnchorBlockX,
								ref hittestAnchorBlockY,
								ref hittestAnchorBlockZ,
								ref opaquePixelCount,
								ref w,
								ref usingShadows,
								ref shadowCaster,
								ref shadowMap,
								ref occupationMap,
								ref y,
								ref layer,
								ref line,
								ref destPixelX,
								ref destPixelY);
						}

						if (block.BlockImage != null)
						{
							var waterApplied = (block.WaterImage != null);

							// Tint is unpacked into 0–1 RGBA components; waterApplied tells this
							// call whether the water pass above ran for the same tile.
							// opaquePixelCount is passed by ref and checked right after.
							ProcessBlockStateCombinedImage(
								destination,
								depthMap,
								hittestMap,
								blockDepth,
								occlusionColor,
								block.BlockImage,
								block.NeighborMap,
								block.EdgeNeighborMap,
								block.UseAmbientOcclusion,
								block.UseTopEdgeLight,
								new Rgba32(block.Tint).ToScaledVector4(),
								block.IsWater,
								waterApplied,
								ref options,
								ref destHeight,
								ref destWidth,
								ref hittestAnchorBlockX,
								ref hittestAnchorBlockY,
								ref hittestAnchorBlockZ,
								ref opaquePixelCount,
								ref w,
								ref usingShadows,
								ref shadowCaster,
								ref shadowMap,
								ref occupationMap,
								ref y,
								ref layer,
								ref line,
								ref destPixelX,
								ref destPixelY);

						    // Returning here still runs the finally and using blocks, so the
						    // scratch buffers and occupation map are released.
						    if (opaquePixelCount >= totalPixels)
                                return;
						}
					}
				}
			}
		}
		finally
		{
			occupationMap.Dispose();
		}
	}

	/// <summary>
	/// Point in the horizontal X-Z plane; record equality compares both coordinates, which the
	/// hull's duplicate removal relies on.
	/// </summary>
	readonly record struct FootprintPoint(double X, double Z);

	/// <summary>
	/// Monotone-chain convex hull: sorts input in place by X then Z, compacts equal neighbors in
	/// place, then builds lower and upper chains in output, popping every point that makes a
	/// non-left turn, so collinear points drop out and the hull runs counter-clockwise (positive
	/// Cross). For n distinct points output needs room for 2n − 1 entries. With 0 or 1 distinct
	/// points a slice of input is returned instead. Example: (0,0),(1,1),(0,1),(1,0) yields
	/// (0,0),(1,0),(1,1),(0,1).
	/// </summary>
	static Span<FootprintPoint> CreateConvexHull(
		Span<FootprintPoint> input,
		Span<FootprintPoint> output)
	{
		input.Sort((a, b) =>
		{
			var c = a.X.CompareTo(b.X);

			return c == 0
				? a.Z.CompareTo(b.Z)
				: c;
		});

		var count = 0;

		for (var i = 0; i < input.Length; i++)
		{
			if (count > 0 &&
				input[i] == input[count - 1])
			{
				continue;
			}

			input[count++] = input[i];
		}

		if (count <= 1)
			return input[..count];

		var hullCount = 0;

		for (var i = 0; i < count; i++)
		{
			while (hullCount >= 2 &&
				Cross(
					output[hullCount - 2],
					output[hullCount - 1],
					input[i]) <= 0)
			{
				hullCount--;
			}

			output[hullCount++] = input[i];
		}

		// t marks where the upper chain starts, so its pops never remove the lower chain's final
		// point.
		var t = hullCount + 1;

		for (var i = count - 2; i >= 0; i--)
		{
			while (hullCount >= t &&
				Cross(
					output[hullCount - 2],
					output[hullCount - 1],
					input[i]) <= 0)
			{
				hullCount--;
			}

			output[hullCount++] = input[i];
		}

		// Remove duplicate start point.
		hullCount--;

		return output[..hullCount];
	}

	/// <summary>
	/// 2D cross product of a→b and a→c in the X-Z plane, positive when c lies left of a→b; e.g.
	/// (0,0),(1,0),(1,1) gives 1·1 − 0·1 = 1.
	/// </summary>
	static double Cross(
		FootprintPoint a,
		FootprintPoint b,
		FootprintPoint c)
	{
		return
			(b.X - a.X) *
			(c.Z - a.Z) -

			(b.Z - a.Z) *
			(c.X - a.X);
	}

	/// <summary>
	/// Adds the first three entries of fine to the block coordinates, so fine needs at least three
	/// values; e.g. block (2, 64, −3) with fine (0.5, 1, 0.25) gives (2.5, 65, −2.75).
	/// </summary>
	static Point3D FineHitTestToWorld(
		int blockX,
		int blockY,
		int blockZ,
		ReadOnlySpan<float> fine)
	{
		var fineX = fine[0];
		var fineY = fine[1];
		var fineZ = fine[2];

		return new Point3D(
			blockX + fineX,
			blockY + fineY,
			blockZ + fineZ);
	}

	/// <summary>
	/// Separating-axis test of a convex polygon against the rectangle [minX, maxX] × [minZ, maxZ]
	/// widened by eps. The bounding-box check covers the rectangle's own axes; each polygon edge
	/// normal is then tried, and any axis where the projections don't overlap proves the shapes
	/// apart. It only holds for convex polygons.
	/// </summary>
	static bool Intersects(
		ReadOnlySpan<FootprintPoint> poly,
		double minX,
		double minZ,
		double maxX,
		double maxZ,
		double eps)
	{
		if (poly.IsEmpty)
			return false;

		var polyMinX = double.MaxValue;
		var polyMaxX = double.MinValue;
		var polyMinZ = double.MaxValue;
		var polyMaxZ = double.MinValue;

		foreach (var p in poly)
		{
			polyMinX = Math.Min(polyMinX, p.X);
			polyMaxX = Math.Max(polyMaxX, p.X);
			polyMinZ = Math.Min(polyMinZ, p.Z);
			polyMaxZ = Math.Max(polyMaxZ, p.Z);
		}

		// Fast AABB rejection.
		if (polyMaxX < minX - eps ||
			polyMinX > maxX + eps ||
			polyMaxZ < minZ - eps ||
			polyMinZ > maxZ + eps)
		{
			return false;
		}

		// A single point inside the widened box intersects; it has no edges to test.
		if (poly.Length == 1)
			return true;

		var qCenterX = (minX + maxX) * 0.5;
		var qCenterZ = (minZ + maxZ) * 0.5;

		var qHalfX = (maxX - minX) * 0.5;
		var qHalfZ = (maxZ - minZ) * 0.5;

		for (var i = 0; i < poly.Length; i++)
		{
			var a = poly[i];
			var b = poly[(i + 1) % poly.Length];

			// Edge normal, not unit length; scaling eps by |nx| + |nz| below matches widening the
			// rectangle by eps on every side.
			var normalX = a.Z - b.Z;
			var normalZ = b.X - a.X;

			// Zero-length edges from repeated points give no axis.
			if (normalX == 0 && normalZ == 0)
				continue;

			var minP = double.MaxValue;
			var maxP = double.MinValue;

			foreach (var p in poly)
			{
				var proj =
					p.X * normalX +
					p.Z * normalZ;

				minP = Math.Min(minP, proj);
				maxP = Math.Max(maxP, proj);
			}

			var qCenterProjection =
				qCenterX * normalX +
				qCenterZ * normalZ;

			// Rectangle half-width along the normal; e.g. box 0..2 × 0..4 with normal (1,1) has
			// center projection 3 and radius 3, so it spans 0..6.
			var qRadius =
				qHalfX * Math.Abs(normalX) +
				qHalfZ * Math.Abs(normalZ);

			var e = eps * (Math.Abs(normalX) + Math.Abs(normalZ));

			if (maxP < qCenterProjection - qRadius - e ||
				minP > qCenterProjection + qRadius + e)
			{
				return false;
			}
		}

		return true;
	}
}
