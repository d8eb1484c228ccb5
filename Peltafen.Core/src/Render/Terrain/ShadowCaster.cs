/*
 * Computes how lit a point is by following a ray toward the sun through block offsets computed in
 * advance. The constructor casts one ray per sub-cell of a zoomFactor×zoomFactor grid over a unit
 * block. It stores the blocks each ray crosses relative to the origin, each with a weight from the
 * segment's length. Each query adds the query block's position to those offsets. The ElevationMap
 * overload treats every column as solid up to its elevation and returns 0 or 1. The IShadowMap
 * overload also multiplies in partial opacity and can defer to a per-block-state model shadow map.
 */
using System;
using System.Linq;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using Peltafen.Core.BlockModelRender;
using Peltafen.Geometry;
using Peltafen.Core.Shadows;

namespace Peltafen.Core.Render.Terrain;

public class ShadowCaster : IDisposable
{
    /// <summary>
    /// Divides segment length, so a segment of length √2 weighs 1.
    /// </summary>
    private static double Sqrt2 = Math.Sqrt(2);

    /// <summary>
    /// Indexed [xIndex, zIndex]: in ray order, the offsets of the blocks crossed relative to the
    /// origin block, each with a weight used when opacity smoothing is on.
    /// </summary>
    private readonly (BlockPoint3D point, double opacity)[,][] _intersectedBlocks;
    private bool _opacitySmoothing;
    private WorldMetrics _worldMetrics;
    private readonly IBlockModelShadowMapSource _shadowMapSource;
    private readonly UnitVector3D _sunVector;
    readonly int _zoomFactor;
    readonly double _offsetBase;
    readonly short _maxY;

    /// <summary>
    /// xIndex and zIndex select a sub-cell ray and must be below zoomFactor. subY is a height
    /// inside the block in 1/256 steps, and only the IShadowMap overload uses it.
    /// </summary>
    public double GetLightLevel(BlockPoint blockPoint, short blockY, ElevationMap elevationMap, int xIndex, int zIndex,
        byte subY, out bool hit)
    {
        return InternalGetLightLevel(blockPoint, blockY, elevationMap, xIndex, zIndex, subY, out hit);
    }

    public double GetLightLevel(BlockPoint blockPoint, short blockY, IShadowMap shadowMap, int xIndex, int zIndex, byte subY, out bool hit)
    {
        return InternalGetLightLevel(blockPoint, blockY, shadowMap, xIndex, zIndex, subY, out hit);
    }

    public ShadowCaster(UnitVector3D sunVector, short maxY, int zoomFactor, bool opacitySmoothing,
        WorldMetrics worldMetrics, IBlockModelShadowMapSource shadowMapSource)
    {
        _sunVector = sunVector;
        _opacitySmoothing = opacitySmoothing;
        _worldMetrics = worldMetrics;
        _shadowMapSource = shadowMapSource;
        _zoomFactor = zoomFactor;
        _maxY = maxY;
        // Half a sub-cell, so ray origins sit at sub-cell centres: with zoomFactor 4 this is
        // 0.125, giving origins at 0.125, 0.375, 0.625 and 0.875.
        _offsetBase = 1d / (zoomFactor * 2);
        _intersectedBlocks = new (BlockPoint3D point, double opacity)[zoomFactor, zoomFactor][];

        for (var x = 0; x < zoomFactor; ++x)
        for (var z = 0; z < zoomFactor; ++z)
        {
            var dx = (double)x / zoomFactor + _offsetBase;
            var dz = (double)z / zoomFactor + _offsetBase;
            var initialPos = new Point3D(dx, 0.99609375, dz);

            // Each pair holds a block offset and a point, and the filter drops the origin block
            // (0,0,0).
            var intersections = ShadowRayCast.GetIntersectedBlocks(initialPos, sunVector, _maxY)
                .Where(x => x.Item1.X != 0 || x.Item1.Y != 0 || x.Item1.Z != 0)
                .ToArray();
            var blocks = new (BlockPoint3D, double opacity)[intersections.Length];
            // Entry i's weight is the distance from its point to the next entry's point, divided
            // by √2. The last entry has no successor and keeps its default value.
            for (var i = 0; i < blocks.Length - 1; ++i)
            {
                blocks[i].Item1 = intersections[i].Item1;
                blocks[i].Item2 = intersections[i + 1].Item2.DistanceTo(intersections[i].Item2) / Sqrt2;
            }

            _intersectedBlocks[x, z] = blocks;
        }
    }

    private double InternalGetLightLevel(BlockPoint blockPoint, short blockY, ElevationMap elevationMap,
        int xIndex, int zIndex, byte subY, out bool hit)
    {
        // The offsets are relative, so one cached ray serves every block.
        var cachedIntersected = _intersectedBlocks[xIndex, zIndex];

        var maxY = elevationMap.MaxElevation;
        hit = false;
        for (var k = 0; k < cachedIntersected.Length; ++k)
        {
            var inter = cachedIntersected[k].point;

            int interX = inter.X + blockPoint.X;
            int interY = inter.Y + blockY;
            int interZ = inter.Z + blockPoint.Z;

            // Skips the query block itself, including entries whose offset is (0,0,0).
            if (interX == blockPoint.X && interZ == blockPoint.Z &&
                interY == blockY)
                continue;


            // Above the map's highest elevation the walk stops, and the point counts as lit.
            if (interY > maxY)
                break;

            // Leaving the map's rectangle on any side also ends the walk with full light, because
            // no elevation is known there.
            int interElevationMapIndexX = interX - elevationMap.BlockRect.X;
            if (interElevationMapIndexX < 0)
                break;
            if (interElevationMapIndexX >= elevationMap.BlockRect.Width)
                break;

            int interElevationMapIndexZ = interZ - elevationMap.BlockRect.Z;
            if (interElevationMapIndexZ < 0)
                break;
            if (interElevationMapIndexZ >= elevationMap.BlockRect.Height)
                break;

            // Example: an elevation of 70 with interY 71 lets the ray pass, while interY 70 is a
            // hit.
            if (elevationMap.Elevations[interElevationMapIndexZ, interElevationMapIndexX] < interY)
                continue;

            hit = true;

            return 0;
        }


        return 1;
    }

    private double InternalGetLightLevel(BlockPoint blockPoint, short blockY, IShadowMap shadowMap,
        int xIndex, int zIndex, byte subY, out bool hit)
    {
        // The absolute ray origin is used only for the model shadow map test; for example, subY
        // 128 adds 0.5 to blockY.
        var rayCast = new Point3D(
            blockPoint.X + (double)xIndex / _zoomFactor + _offsetBase,
            blockY + subY / 256.0,
            blockPoint.Z + (double)zIndex / _zoomFactor + _offsetBase
        );

        hit = false;
        var result = 1.0;
        var maxY = shadowMap.MaxElevation;
        // int.MinValue sentinels force a chunk lookup on the first step.
        var chunkX = int.MinValue;
        var chunkZ = int.MinValue;
        var chunkMaxY = int.MinValue;
        var cachedIntersected = _intersectedBlocks[xIndex, zIndex];

        for (var k = 0; k < cachedIntersected.Length; ++k)
        {
            var inter = cachedIntersected[k].point;
            var interBp = (
                inter.X + blockPoint.X,
                inter.Y + blockY,
                inter.Z + blockPoint.Z
            );

            if (interBp.Item2 > maxY) break;
            if (!shadowMap.IsAvailable(interBp.Item1, interBp.Item3, interBp.Item2)) break;

            // Floor division keeps negative coordinates correct: x = -1 with 16 blocks per chunk
            // gives chunk -1, not 0.
            var curChunkX = (int)Math.Floor(interBp.Item1 / (double)_worldMetrics.BlocksPerChunk);
            var curChunkZ = (int)Math.Floor(interBp.Item3 / (double)_worldMetrics.BlocksPerChunk);
            if (chunkX != curChunkX || chunkZ != curChunkZ)
            {
                chunkX = curChunkX;
                chunkZ = curChunkZ;
                // A chunk with no data gets int.MinValue, so every step inside it fails the next
                // check and skips IsHit.
                chunkMaxY = shadowMap.GetMaxElevation(new(curChunkX, curChunkZ)) ?? int.MinValue;
            }

            byte prevHitOpacity;
            int prevHitBlockStateIndex;
            // Only cells at or below the chunk's highest top can be solid, so higher cells skip
            // the IsHit lookup.
            if (interBp.Item2 <= chunkMaxY)
            {
                prevHitOpacity = shadowMap.IsHit(interBp.Item1, interBp.Item3, interBp.Item2, out prevHitBlockStateIndex);
                if (prevHitOpacity != 0)
                {
                    if (prevHitBlockStateIndex >= 0)
                    {
                        var shadowMaps =
                            _shadowMapSource?.GetItem(prevHitBlockStateIndex);
                        if (shadowMaps != null)
                        {
                            // The model's first shadow map is sampled at the ray origin. Alpha 0
                            // lets the ray pass to the next block, and anything else casts full
                            // shadow.
                            hit = BlockModelRenderer.CheckShadowMap(shadowMaps[0], rayCast, interBp.Item1, interBp.Item2, interBp.Item3).A != 0;
                            if (!hit)
                            {
                                continue;
                            }
                            else
                            {
                                return 0;
                            }
                        }
                    }

                    hit = true;

                    // 255 means fully opaque and ends the walk in shadow.
                    if (prevHitOpacity == 255)
                    {
                        return 0;
                    }
                    else
                    {
                        // Partial opacity scales the remaining light by (1 - opacity), weighted by
                        // the segment when smoothing is on. Example without smoothing: two
                        // crossings at 128 give 128/255 ≈ 0.502 each, leaving 0.498 × 0.498 ≈
                        // 0.248.
                        var opacity = prevHitOpacity / 255.0;
                        var opacityMul = _opacitySmoothing ? opacity * cachedIntersected[k].opacity : opacity;
                        result *= 1 - opacityMul;
                        if (result <= 0)
                        {
                            return 0;
                        }
                    }
                }
            }
            else continue;
        }
        // Gives 1 when nothing blocked the ray; otherwise gives the light left after partial
        // crossings, with hit set to true.
        return result;
    }

    public void Dispose() { }
}
