using System.Numerics;
using MathNet.Spatial.Euclidean;
using Peltafen.Core.Shadows;
using Peltafen.Geometry;
using SixLabors.ImageSharp.PixelFormats;

namespace Peltafen.Core.Isometric;

public static partial class IsometricViewportRenderer
{
	/// <summary>
	/// Adds to <paramref name="result"/> the chunks whose blocks between <paramref name="minY"/> and <paramref name="maxY"/>
	/// show in a viewport anchored (top left) at the given block, with their neighbours (a block's faces and AO read them),
	/// and with <paramref name="includeSurroundingChunks"/> one ring more.
	/// </summary>
	public static void GetSourceChunks(
		ISet<ChunkPoint> result,
		int viewportWidth,
		int viewportHeight,
		double anchorBlockX,
		double anchorBlockY,
		double anchorBlockZ,
		bool includeSurroundingChunks,
		int minY,
		int maxY,
		IsometricRenderParams renderParams,
		WorldMetrics metrics)
	{
		var projection = renderParams.Projection;
		var scale = renderParams.Scale;
		// Padding by half a sprite keeps blocks whose centre is off screen but whose sprite still
		// overlaps it.
		var padX = renderParams.SpriteSize.Width / 2.0;
		var padY = renderParams.SpriteSize.Height / 2.0;
		// Offset to block (0,0,0)'s centre in sixteenths: a block spans 16 units and its centre
		// sits at +8.
		var toBlockCenter = new Point3D(8, 8, 8) - new Point3D(anchorBlockX * 16, anchorBlockY * 16, anchorBlockZ * 16);

		for (var y = minY; y <= maxY; y++)
		{
			double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
			// Unprojects the four padded corners at this layer's mid-height (y + 0.5) to bound X
			// and Z. Screen Y points down, hence -py.
			foreach (var px in (ReadOnlySpan<double>)[-padX, viewportWidth + padX])
			foreach (var py in (ReadOnlySpan<double>)[-padY, viewportHeight + padY])
			{
				var (relX, relZ) = projection.UnprojectHorizontal(px / scale, -py / scale, (y + 0.5 - anchorBlockY) * 16);
				minX = Math.Min(minX, anchorBlockX + relX / 16);
				maxX = Math.Max(maxX, anchorBlockX + relX / 16);
				minZ = Math.Min(minZ, anchorBlockZ + relZ / 16);
				maxZ = Math.Max(maxZ, anchorBlockZ + relZ / 16);
			}

			for (var z = (int)Math.Floor(minZ); z <= (int)Math.Floor(maxZ); z++)
			for (var x = (int)Math.Floor(minX); x <= (int)Math.Floor(maxX); x++)
			{
				var position = toBlockCenter + new Vector3D(x * 16, y * 16, z * 16);
				var screenX = position.DotProduct(projection.U) * scale;
				var screenY = -position.DotProduct(projection.V) * scale;
				// The corner box is a superset, so each block centre is reprojected and dropped if
				// its sprite rectangle misses the viewport.
				if (screenX + padX < 0 || screenX - padX >= viewportWidth || screenY + padY < 0 || screenY - padY >= viewportHeight)
					continue;

				var chunk = new BlockPoint(x, z).ToChunkPoint(metrics);
				// Reach 1 adds the neighbouring chunks that faces and AO read (3x3); surrounding
				// chunks widen it to 5x5.
				var reach = includeSurroundingChunks ? 2 : 1;
				for (var dz = -reach; dz <= reach; dz++)
				for (var dx = -reach; dx <= reach; dx++)
					result.Add(chunk + new ChunkVector(dx, dz));
			}
		}
	}

	/// <summary>
	/// Draws one block sprite front to back: a destination pixel with full alpha is final. Water in front of a pixel
	/// is kept in <paramref name="occlusionColor"/> and counted in <paramref name="blockDepth"/> until something opaque
	/// (or the visible water depth) closes the pixel. The hit-test maps get the block (3 shorts, relative to the
	/// hit-test anchor) and the point within it (3 floats).
	/// </summary>
	static void ProcessBlockStateCombinedImage<TColor>(
		Span<TColor> destination,
		Span<short> depthMap,
		Span<float> hittestMap,
		Span<byte> blockDepth,
		Span<Vector4> occlusionColor,
		BlockStateCombinedImage image,
		ulong neighborMap,
		ulong edgeNeighborMap,
		bool useAmbientOcclusion,
		bool useTopEdgeLight,
		Vector4 tint,
		bool isWater,
		bool waterApplied,
		ref IsometricViewportRendererOptions options,
		ref int destHeight,
		ref int destWidth,
		ref int hittestAnchorBlockX,
		ref int hittestAnchorBlockY,
		ref int hittestAnchorBlockZ,
		ref long opaquePixelCount,
		ref Vector3D w,
		ref bool usingShadows,
		ref DirectShadowCaster? shadowCaster,
		ref IShadowMap? shadowMap,
		ref OccupationMap occupationMap,
		ref int y,
		ref int layer,
		ref int line,
		ref int destPixelX,
		ref int destPixelY) where TColor : unmanaged, IPixel<TColor>
	{
		// An empty blockDepth turns water tracking off, and water then draws like any other pixel.
		var trackWater = !blockDepth.IsEmpty;
		var left = destPixelX - image.Width / 2;
		var top = destPixelY - image.Height / 2;
		var blockPoint = new BlockPoint3D(line, y, layer);

		// The loop bounds clip the sprite to the destination; for example, top = -3 starts at sy =
		// 3.
		for (var sy = Math.Max(0, -top); sy < image.Height && top + sy < destHeight; sy++)
		for (var sx = Math.Max(0, -left); sx < image.Width && left + sx < destWidth; sx++)
		{
			var si = sy * image.Width + sx;
			var source = image.Image[si];
			var di = (top + sy) * destWidth + left + sx;
			// Transparent source pixels and pixels that are already opaque are skipped; drawing
			// runs front to back, so opaque is final.
			if (source.A == 0 || destination[di].ToScaledVector4().W >= 1)
				continue;

			var color = source.ToScaledVector4();
			options.TextureAdjustment.AdjustStraight(ref color);
			// byte.MaxValue marks an untinted pixel. Alpha is never tinted.
			if (image.TintIndexBuffer is { } tints && tints[si] != byte.MaxValue)
				color *= new Vector4(tint.X, tint.Y, tint.Z, 1);

			var light = 1f;
			if (useAmbientOcclusion && image.AmbientOcclusionMap is { } ao)
				light *= 1 - options.AmbientOcclusionFactor * (1 - ao.GetAmbientOcclusion(sx, sy, neighborMap));
			if (usingShadows && image.HitTestBuffer is { } fine)
			{
				// A pixel the illumination map marks unlit gets no sun without querying the
				// caster. Without a map, every pixel is queried.
				var sun = image.IlluminationMap?.IsIlluminated(sx, sy) == false
					? 0
					: shadowCaster!.GetLight(blockPoint, FineHitTestToWorld(line, y, layer, fine.AsSpan(si * 3, 3)), shadowMap!).X;
				light *= 1 - options.ShadowFactor * (1 - sun);
			}

			var rgb = new Vector3(color.X, color.Y, color.Z) * light;
			if (useTopEdgeLight && image.AmbientOcclusionMap is { } edges)
				rgb += (Vector3.One - rgb) * edges.GetTopEdgeExposure(sx, sy, edgeNeighborMap, options.TopEdgeLightWidth) * options.TopEdgeLightStrength;
			color = new Vector4(Vector3.Clamp(rgb, Vector3.Zero, Vector3.One), 1);
			options.FinalAdjustment.AdjustStraight(ref color);

			var depth = trackWater ? blockDepth[di] : 0;
			if (isWater && trackWater)
			{
				// Saturates at 255 instead of wrapping to 0, which would read as no water.
				blockDepth[di] = (byte)Math.Min(depth + 1, byte.MaxValue);
				// Only the nearest water surface sets the stored colour and the hit test; deeper
				// water only adds depth.
				if (depth == 0)
				{
					occlusionColor[di] = color;
					WriteHitTest(depthMap, hittestMap, di, line - hittestAnchorBlockX, y - hittestAnchorBlockY, layer - hittestAnchorBlockZ, image.HitTestBuffer, si);
				}

				// Once the visible depth limit is reached, the pixel closes as opaque in the
				// surface colour.
				var closed = options.WaterUseDepthLimit && depth + 1 >= options.WaterVisibleDepth;
				color = occlusionColor[di] with { W = closed ? 1 : GetWaterOpacity(options, depth + 1) };
			}
			else
			{
				// Anything behind water blends toward the stored water colour by the opacity at
				// that depth. The hit test stays on the water surface.
				if (depth > 0)
					color = Vector4.Lerp(color, occlusionColor[di] with { W = 1 }, GetWaterOpacity(options, depth));
				else
					WriteHitTest(depthMap, hittestMap, di, line - hittestAnchorBlockX, y - hittestAnchorBlockY, layer - hittestAnchorBlockZ, image.HitTestBuffer, si);
			}

			TColor pixel = default;
			pixel.FromScaledVector4(color);
			destination[di] = pixel;
			// Only opaque pixels mark occupation and count toward Render's early exit.
			// Already-opaque pixels are skipped above, so each pixel is counted once.
			if (color.W >= 1)
			{
				occupationMap.SetOccupied(left + sx, top + sy);
				opaquePixelCount++;
			}
		}
	}

	/// <summary>
	/// Returns 1 - transparency * fading, where fading drops from 1 to 0 over WaterSmoothFading
	/// layers before WaterVisibleDepth. Example: transparency 0.8, visible depth 10, smooth 4 and
	/// depth 8 give fading 0.5 and opacity 0.6. Max(1, …) turns a smooth fading of 0 into a hard
	/// step.
	/// </summary>
	static float GetWaterOpacity(IsometricViewportRendererOptions options, int depth)
	{
		var fading = options.WaterUseDepthLimit
			? Math.Clamp((options.WaterVisibleDepth - depth) / (float)Math.Max(1, options.WaterSmoothFading), 0, 1)
			: 1;
		return 1 - options.WaterTransparency * fading;
	}

	/// <summary>
	/// Stores three entries per pixel: the block as shorts relative to the hit-test anchor, and the
	/// point within it. An empty span skips that map, and points are written only when the image
	/// has a hit-test buffer.
	/// </summary>
	static void WriteHitTest(Span<short> blocks, Span<float> points, int index, int x, int y, int z, float[]? source, int sourceIndex)
	{
		if (!blocks.IsEmpty)
		{
			blocks[index * 3] = (short)x;
			blocks[index * 3 + 1] = (short)y;
			blocks[index * 3 + 2] = (short)z;
		}

		if (!points.IsEmpty && source is not null)
			source.AsSpan(sourceIndex * 3, 3).CopyTo(points.Slice(index * 3, 3));
	}
}
