/*
 * Computes output image sizes for rendering a box of blocks. CalculateImageSize projects the eight
 * corners of the box onto a screen plane rotated by yaw and pitch and measures the projected
 * extent. CalculateDimetricImageSize uses fixed pixel steps per block instead.
 */
using System;
using SixLabors.ImageSharp;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using CommunityToolkit.HighPerformance;
using Peltafen.Common;
using Peltafen.Core.Render.Terrain;
using Peltafen.Core.Tiles.Terrain.Slice;
using Peltafen.Geometry;
using Peltafen.Level;
using Peltafen.Level.Abstractions.BlockRegistry;
using Peltafen.Level.Abstractions.DataSources;
using SixLabors.ImageSharp.Memory;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Peltafen.Core.Tags;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Double.Solvers;
using MathNet.Spatial.Euclidean;

namespace Peltafen.Core.BlockModelRender
{
	public static class IsometricWorldRenderer
	{
		/// <summary>
		/// Coordinates are inclusive block bounds given in either order, and each block spans 16
		/// units per axis times its cuboid factor. With yaw 0, pitch 0, scale 1 and one block at
		/// the origin, corners run from 0 to 16 around a center of 8, so u and v each span -8 to 8,
		/// giving 16 + 2 = 18 pixels each way.
		/// </summary>
		public static Size CalculateImageSize(
			int x1,
			int y1,
			int z1,
			int x2,
			int y2,
			int z2,
			IsometricRenderParams renderParams, 
			int cuboidWidth = 1,
			int cuboidHeight = 1,
			int cuboidDepth = 1)
		{
			// These values go straight into Math.Cos and Math.Sin, so they are in radians.
			var yaw = renderParams.Yaw;
			var pitch = renderParams.Pitch;

			// Precompute sin/cos of rotation angles
			var cosPitch = Math.Cos(pitch);
			var sinPitch = Math.Sin(pitch);
			var cosYaw = Math.Cos(yaw);
			var sinYaw = Math.Sin(yaw);
        
			// Projection direction vectors (precomputed)
			var uBasis = new Vector3D(cosYaw,  0, -sinYaw);
			// u is the horizontal screen axis after yaw about Y, and v is the vertical screen axis
			// after yaw and then pitch; at pitch 0, v is world Y.
			var vBasis = new Vector3D(-sinYaw * sinPitch, cosPitch, -cosYaw * sinPitch);
        
			// Sort block coordinates
			var minX = Math.Min(x1, x2);
			var maxX = Math.Max(x1, x2);
			var minY = Math.Min(y1, y2);
			var maxY = Math.Max(y1, y2);
			var minZ = Math.Min(z1, z2);
			var maxZ = Math.Max(z1, z2);
        
			// Track projected bounds
			var minProjectedU = double.MaxValue;
			var maxProjectedU = double.MinValue;
			var minProjectedV = double.MaxValue;
			var maxProjectedV = double.MinValue;
			
			// Upper corners use max + 1 so the box covers the whole last block: x from 3 to 5
			// spans 48 to 96 with a width factor of 1.
			var cornerVertices = new []
			{
				new Point3D(minX * 16d * cuboidWidth, minY * 16d * cuboidHeight, minZ * 16d * cuboidDepth),
				new Point3D((maxX + 1) * 16d * cuboidWidth, minY * 16d * cuboidHeight, minZ * 16d * cuboidDepth),
				new Point3D(minX * 16d * cuboidWidth, (maxY + 1) * 16d * cuboidHeight, minZ * 16d * cuboidDepth),
				new Point3D((maxX + 1) * 16d * cuboidWidth, (maxY + 1) * 16d * cuboidHeight, minZ * 16d * cuboidDepth),
				new Point3D(minX * 16d * cuboidWidth, minY * 16d * cuboidHeight, (maxZ + 1) * 16d * cuboidDepth),
				new Point3D((maxX + 1) * 16d * cuboidWidth, minY * 16d * cuboidHeight, (maxZ + 1) * 16d * cuboidDepth),
				new Point3D(minX * 16d * cuboidWidth, (maxY + 1) * 16d * cuboidHeight, (maxZ + 1) * 16d * cuboidDepth),
				new Point3D((maxX + 1) * 16d * cuboidWidth, (maxY + 1) * 16d * cuboidHeight, (maxZ + 1) * 16d * cuboidDepth),
			};
        
			// Precompute center (constant for all vertices)
			var center = new Point3D(
				(minX + maxX + 1) * 8d * cuboidWidth,
				(minY + maxY + 1) * 8d * cuboidHeight,
				(minZ + maxZ + 1) * 8d * cuboidDepth
			);
        
			// Process each vertex directly with projection computation
			foreach (var vertex in cornerVertices)
			{
				// Calculate vector from center
				var vectorFromCenter = vertex - center;
            
				// Project onto basis vectors
				var uValue = vectorFromCenter.DotProduct(uBasis);
				var vValue = vectorFromCenter.DotProduct(vBasis);
            
				// Apply scale factor
				var projectedU = uValue * renderParams.Scale;
				// v is negated to match image coordinates, where y grows downward.
				var projectedV = -vValue *  renderParams.Scale;
            
				// Update bounds
				if (projectedU < minProjectedU) minProjectedU = projectedU;
				if (projectedU > maxProjectedU) maxProjectedU = projectedU;
				if (projectedV < minProjectedV) minProjectedV = projectedV;
				if (projectedV > maxProjectedV) maxProjectedV = projectedV;
			}
			
			// Calculate dimensions with padding
			const int padding = 1; // Size of padding in pixels
        
			// Ceiling keeps a fractional extent from cutting off the last pixel, and padding adds
			// one pixel on each side.
			var width = (int)Math.Ceiling(maxProjectedU - minProjectedU) + (padding * 2);
			var height = (int)Math.Ceiling(maxProjectedV - minProjectedV) + (padding * 2);
			
			return new Size(width, height);
		}
		
		/// <summary>
		/// For 2 x 1 x 3 blocks at scale 2, width is 32 + 16 + 32 = 80 and height is 36 + 8 + 0 +
		/// 16 = 60, giving 160 x 120.
		/// </summary>
		public static Size CalculateDimetricImageSize(int sx, int sy, int sz, int intScale)
		{
			var imageWidth = 32 + (sx - 1) * 16 + 0 + (sz - 1) * 16;
			var imageHeight = 36 + (sx - 1) * 8 + (sy - 1) * 20 + (sz - 1) * 8;
			return new Size(intScale * imageWidth, intScale * imageHeight);
		}
	}
}
