/*
 * Projects a block model's textured faces onto a plane at right angles to a light ray and builds a
 * small grid holding, per cell, a coverage sample (bit, alpha or color, chosen by mode) and the
 * largest depth along the ray of any face covering it. GetShadowMap builds an orthonormal basis
 * from the ray, keeps only textured quads whose normal points along the ray, and records their
 * projected corners, depths and texture coordinates while growing the bounds. It then sizes the
 * grid from those bounds and rasterizes each quad as two triangles. CheckShadowMap later projects
 * a point into the same basis and returns the cell's sample only when the stored depth lies beyond
 * the point along the ray.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MathNet.Spatial.Euclidean;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;
using Peltafen.Core.Shadows;
using Peltafen.Geometry;

namespace Peltafen.Core.Isometric;

public static class BlockModelShadowMapGenerator
{
	/// <summary>
	/// The point is scaled by 16 relative to the given block coordinates, so point.X = 10.25 with
	/// chunkX = 10 gives 4 model units. Every rejection returns the default Rgba32, whose alpha is
	/// 0.
	/// </summary>
	public static Rgba32 CheckShadowMap(BlockModelShadowMap shadowMap, Point3D point, int chunkX, int chunkY, int chunkZ)
	{
		if (shadowMap.PixelCount == 0)
			return new Rgba32();

		int res = shadowMap.Resolution;
		// Recomputes the row width with the same formula GetShadowMap used for countWidth, so
		// offsets land on the same rows as when the map was written.
		int rowStride = (int)Math.Ceiling((shadowMap.MaxX - shadowMap.MinX) * res);
		if (rowStride <= 0) // When MaxX - MinX is 0.
			return new Rgba32();
		int rows = shadowMap.PixelCount / rowStride;
		if (rows <= 0) // When CountWidth * CountHeight < 1.
			return new Rgba32();

		Point3D relativePoint = new Point3D((point.X - chunkX) * 16d, (point.Y - chunkY) * 16d, (point.Z - chunkZ) * 16d);
		Vector3D relativePointVector = relativePoint.ToVector3D();
		double u = relativePointVector.DotProduct(shadowMap.BasisU);
		double v = relativePointVector.DotProduct(shadowMap.BasisV);

		// Example: u - MinX = 2.3 at resolution 4 gives floor(9.2) = cell 9.
		int cellX = (int)Math.Floor((u - shadowMap.MinX) * res);
		int cellY = (int)Math.Floor((v - shadowMap.MinY) * res);
		if (cellX < 0 || cellY < 0 || cellX >= rowStride || cellY >= rows)
			return new Rgba32();

		int offset = cellY * rowStride + cellX;
		Rgba32 color = shadowMap.GetColor(offset);
		if (color.A == 0)
			return new Rgba32();

		double depth = relativePointVector.DotProduct(shadowMap.RayVector);
		// A face counts as an occluder only when its depth exceeds the point's depth by more than
		// 0.0001, so a point lying on the face itself is not shadowed.
		if (shadowMap.OccluderDepths[offset] <= depth + 0.0001)
			return new Rgba32();

		return color;
	}

	/// <summary>
	/// Resolution is grid cells per model unit. An undefined mode is rejected before any work is
	/// done.
	/// </summary>
	public static BlockModelShadowMap GetShadowMap(MultipartRenderQuadsWithTextures model, UnitVector3D rayVector, int resolution, BlockModelShadowMapMode mode = BlockModelShadowMapMode.Bitmask)
	{
		if (!Enum.IsDefined(mode))
			throw new ArgumentOutOfRangeException(nameof(mode), mode, null);

		// Build a ray basis.
		Vector3D rayVector3D = rayVector.ToVector3D();
		// Uses the X axis as the helper direction unless the ray is nearly parallel to it (|X| >=
		// 0.9), where the cross product would shrink towards zero; Y is used instead.
		Vector3D probeVector = Math.Abs(rayVector3D.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0);
		Vector3D basisU = rayVector3D.CrossProduct(probeVector); // Perpendicular to both the ray vector and the probe vector.
		basisU = basisU.Normalize().ToVector3D();
		Vector3D basisV = rayVector3D.CrossProduct(basisU); // Perpendicular to both the ray vector and U.
		basisV = basisV.Normalize().ToVector3D();

		// Compute the boundaries of the block model shadow map.

		double minX = double.MaxValue;
		// Extremes are chosen so the first projected corner replaces them.
		double maxX = double.MinValue;
		double minY = double.MaxValue;
		double maxY = double.MinValue;

		List<(Point2D[] Strip, double[] Depth, IRef<Image<Rgba32>>? TextureImage, Point2D[] Uv, SixLabors.ImageSharp.PixelFormats.Rgb24? Color)> transformedQuads = new();
		foreach (RenderQuadsWithTextures quads in model.Parts)
			foreach (RenderQuad quad in quads.Quads)
			{
				// Quads with no resolvable texture entry are skipped and do not widen the bounds.
				ITextureWithMetadata? texture = quad.TextureIndex is { } textureIndex ? quads.Textures?[textureIndex]?.Item : null;

				if (texture is null)
					continue;

				Vertex[] verts = quad.Verts;
				// Quads with fewer than four corners are skipped, and only the first four corners
				// of the rest are used.
				if (verts.Length < 4)
					continue;

				Vector3D edgeA = verts[1].WorldPos - verts[0].WorldPos;
				Vector3D edgeB = verts[2].WorldPos - verts[1].WorldPos;
				Vector3D normal = edgeA.CrossProduct(edgeB);
				// The normal comes from the first three corners. Faces that are edge-on to the ray
				// or face against it are dropped.
				if (normal.DotProduct(rayVector3D) <= 0)
					continue;

				Point2D[] uvs = new Point2D[4];
				Point2D[] uv = new Point2D[4];
				double[] depths = new double[4];
				for (int k = 0; k < 4; k++)
				{
					Vertex vertex = verts[k];
					Vector3D worldPos = vertex.WorldPos.ToVector3D();
					double u = worldPos.DotProduct(basisU);
					double v = worldPos.DotProduct(basisV);
					uvs[k] = new Point2D(u, v);
					// Depth is the signed distance of the corner along the ray.
					depths[k] = worldPos.DotProduct(rayVector3D);
					uv[k] = verts[k].UV;

					minX = Math.Min(minX, u);
					maxX = Math.Max(maxX, u);
					minY = Math.Min(minY, v);
					maxY = Math.Max(maxY, v);
				}

				transformedQuads.Add((uvs, depths, texture.TextureImage, uv, texture.Color));
			}

		if (transformedQuads.Count == 0)
			return CreateBlockModelShadowMap(mode, 0, [], rayVector, resolution, 0, 0, 0, 0, basisU, basisV);

		// Pads the bounds by 0.01 on each side so corners lying exactly on the bounds map to cells
		// inside the grid.
		const double boundsEpsilon = 0.01;
		minX -= boundsEpsilon;
		maxX += boundsEpsilon;
		minY -= boundsEpsilon;
		maxY += boundsEpsilon;

		// Calculate shadow map size.
		int countWidth = (int)Math.Ceiling((maxX - minX) * resolution);
		// Example: a span of 16.02 units at resolution 2 gives ceil(32.04) = 33 cells.
		int countHeight = (int)Math.Ceiling((maxY - minY) * resolution);
		if (countWidth <= 0) countWidth = 1;
		if (countHeight <= 0) countHeight = 1;

		// Initialize shadow map storage.
		int pixelCount = countWidth * countHeight;
		BitArray? bitMask = mode == BlockModelShadowMapMode.Bitmask ? new BitArray(pixelCount) : null;
		byte[]? alpha = mode == BlockModelShadowMapMode.Alpha ? new byte[pixelCount] : null;
		Rgba32[]? color = mode == BlockModelShadowMapMode.Color ? new Rgba32[pixelCount] : null;
		float[] occluderDepths = new float[pixelCount];
		// Starting at negative infinity lets the first covering triangle pass the depth test.
		Array.Fill(occluderDepths, float.NegativeInfinity);

		// Rasterize each exterior face using its UV-space projection and its per-vertex depths.
		foreach ((Point2D[] strip, double[] depth, IRef<Image<Rgba32>>? textureImage, Point2D[] uv, SixLabors.ImageSharp.PixelFormats.Rgb24? color1) in transformedQuads)
		{
			// A texture with neither an image nor a flat color has nothing to sample.
			if (textureImage is null && color1 is null)
				continue;

			RasterizeToShadowMap(strip, depth, textureImage?.Item, color1, uv, mode, bitMask, alpha, color, occluderDepths, countWidth, countHeight, minX, minY, resolution);
		}

		return new BlockModelShadowMap(mode, bitMask, alpha, color, occluderDepths, rayVector, resolution, minX, maxX, minY, maxY, basisU, basisV);
	}

	/// <summary>
	/// Used only for the empty map. It allocates the storage for the requested mode at the given
	/// size.
	/// </summary>
	private static BlockModelShadowMap CreateBlockModelShadowMap(BlockModelShadowMapMode mode, int pixelCount, float[] occluderDepths, UnitVector3D rayVector, int resolution, double minX, double maxX, double minY, double maxY, Vector3D basisU, Vector3D basisV)
	{
		return new BlockModelShadowMap(
			mode,
			mode == BlockModelShadowMapMode.Bitmask ? new BitArray(pixelCount) : null,
			mode == BlockModelShadowMapMode.Alpha ? new byte[pixelCount] : null,
			mode == BlockModelShadowMapMode.Color ? new Rgba32[pixelCount] : null,
			occluderDepths,
			rayVector,
			resolution,
			minX,
			maxX,
			minY,
			maxY,
			basisU,
			basisV);
	}

	/// <summary>
	/// Splits the quad along the diagonal from corner 0 to corner 2 into triangles (0,1,2) and
	/// (0,2,3), which relies on the corners running in order around the quad.
	/// </summary>
	private static void RasterizeToShadowMap(Point2D[] verts, double[] depths, Image<Rgba32>? sampler, SixLabors.ImageSharp.PixelFormats.Rgb24? color, Point2D[] uvs, BlockModelShadowMapMode mode, BitArray? bitMask, byte[]? alpha, Rgba32[]? colorMask, float[] occluderDepths, int countWidth, int countHeight, double minX, double minY, int resolution)
	{
		RasterizeTriangleToShadowMap(verts[0], verts[1], verts[2], depths[0], depths[1], depths[2], uvs[0], uvs[1], uvs[2], sampler, color, mode, bitMask, alpha, colorMask, occluderDepths, countWidth, countHeight, minX, minY, resolution);
		RasterizeTriangleToShadowMap(verts[0], verts[2], verts[3], depths[0], depths[2], depths[3], uvs[0], uvs[2], uvs[3], sampler, color, mode, bitMask, alpha, colorMask, occluderDepths, countWidth, countHeight, minX, minY, resolution);
	}

	private static void RasterizeTriangleToShadowMap(Point2D a, Point2D b, Point2D c, double d0, double d1, double d2, Point2D uvA, Point2D uvB, Point2D uvC, Image<Rgba32>? sampler, SixLabors.ImageSharp.PixelFormats.Rgb24? color, BlockModelShadowMapMode mode, BitArray? bitMask, byte[]? alpha, Rgba32[]? colorMask, float[] occluderDepths, int countWidth, int countHeight, double minX, double minY, int resolution)
	{
		// Setup bounding box.
		int minPx = (int)Math.Floor((Math.Min(a.X, Math.Min(b.X, c.X)) - minX) * resolution);
		int maxPx = (int)Math.Ceiling((Math.Max(a.X, Math.Max(b.X, c.X)) - minX) * resolution);
		int minPy = (int)Math.Floor((Math.Min(a.Y, Math.Min(b.Y, c.Y)) - minY) * resolution);
		int maxPy = (int)Math.Ceiling((Math.Max(a.Y, Math.Max(b.Y, c.Y)) - minY) * resolution);

		// Setup boundaries.
		minPx = Math.Max(0, minPx);
		maxPx = Math.Min(countWidth - 1, maxPx);
		minPy = Math.Max(0, minPy);
		maxPy = Math.Min(countHeight - 1, maxPy);

		// Twice the signed area of the projected triangle; a value near zero means the face
		// projects to a line.
		double denominator = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
		if (Math.Abs(denominator) < 1e-9) return; // Ignore edge-on elements.

		// Pre-extract affine barycentric derivatives.
		double invDenominator = 1.0 / denominator;
		// Rates of change of the barycentric weights, used only to find the depth slope.
		double dAdx = (b.Y - c.Y) * invDenominator; // ∂α/∂x
		double dAdy = (c.X - b.X) * invDenominator; // ∂α/∂y
		double dBdx = (c.Y - a.Y) * invDenominator; // ∂β/∂x
		double dBdy = (a.X - c.X) * invDenominator; // ∂β/∂y

		double dzdx = dAdx * (d0 - d2) + dBdx * (d1 - d2);
		double dzdy = dAdy * (d0 - d2) + dBdy * (d1 - d2);

		// Depth bias covering the depth slope across half a pixel.
		double depthDelta = 0.5 / resolution * (Math.Abs(dzdx) + Math.Abs(dzdy));
		for (int py = minPy; py <= maxPy; py++)
			for (int px = minPx; px <= maxPx; px++)
			{
				// Samples at the pixel centre.
				double cx = minX + (px + 0.5) / resolution;
				double cy = minY + (py + 0.5) / resolution;

				double alphaWeight = ((b.Y - c.Y) * (cx - c.X) + (c.X - b.X) * (cy - c.Y)) / denominator;
				double beta = ((c.Y - a.Y) * (cx - c.X) + (a.X - c.X) * (cy - c.Y)) / denominator;
				double gamma = 1 - alphaWeight - beta;

				// Centres lying on a shared edge pass for both triangles; the depth test decides
				// between them.
				if (alphaWeight >= 0 && beta >= 0 && gamma >= 0)
				{
					// The Rgba32 constructor with three channels sets alpha to 255, so both
					// flat-color faces and faces with no color start fully opaque. A texture
					// image, when present, replaces this value.
					var texturePixel = (color == null) ? new Rgba32(0, 0, 0, 255) : new Rgba32(color.Value.R, color.Value.G, color.Value.B);
					if (sampler is not null)
					{
						// Extract texture coordinates.
						double u = (alphaWeight * uvA.X) + (beta * uvB.X) + (gamma * uvC.X);
						double v = (alphaWeight * uvA.Y) + (beta * uvB.Y) + (gamma * uvC.Y);

						// Scale coordinates to texture boundaries.
						int xi = (int)Math.Floor(u * sampler.Width / 16d);
						int yi = (int)Math.Floor(v * sampler.Height / 16d);

						// Play it safe and also constrain values.
						xi = Math.Clamp(xi, 0, sampler.Width - 1);
						yi = Math.Clamp(yi, 0, sampler.Height - 1);

						texturePixel = sampler[xi, yi];
					}

					// Ignore pixel sample if it is fully transparent.
					if (texturePixel.A == 0)
						continue;

					// Depths are initialized to negative infinity.
					int offset = py * countWidth + px;
					float depth = (float)(alphaWeight * d0 + beta * d1 + gamma * d2 - depthDelta);
					// Keeps the largest depth along the ray. An equal depth does not overwrite the
					// stored sample.
					if (depth <= occluderDepths[offset]) // Depth equality is also taken into account to handle sub-pixel co-planarity.
						continue;

					occluderDepths[offset] = depth;
					// Writes only into the array that was allocated for the current mode.
					switch (mode)
					{
					case BlockModelShadowMapMode.Bitmask:
						bitMask![offset] = true;
						break;
					case BlockModelShadowMapMode.Alpha:
						alpha![offset] = texturePixel.A;
						break;
					case BlockModelShadowMapMode.Color:
						colorMask![offset] = texturePixel;
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
					}
				}
			}
	}
}
