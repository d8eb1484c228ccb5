using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Collections;
using System.Collections.Concurrent;
using Peltafen.Allocation;
using Peltafen.Common;
using Peltafen.Core.Textures;

namespace Peltafen.Core.BlockModelRender;

/// <summary>
/// Works in block model space, where 16 units span one block and a full block occupies 0..16 on
/// each axis. It produces a depth-tested image render and a planar shadow map that is queried per
/// ground point.
/// </summary>
public static class BlockModelRenderer
{
    // Tolerance for floating point error when comparing ground and occluder depths.
    private const double ShadowDepthBias = 0.0001;

    // Indexed by quad corner.
    private static readonly int[] northCorners = [2, 1, 0, 3];
    /// <summary>
    /// These lists, like the north one above, walk each face so that (p1 - p0) x (p2 - p1) points
    /// out of the element when From is not greater than To. Backface culling and the UV-lock
    /// direction rely on this winding. Corner 0 takes the UV start and corner 2 the UV end.
    /// </summary>
    private static readonly int[] southCorners = [7, 4, 5, 6];
    private static readonly int[] westCorners = [3, 0, 4, 7];
    private static readonly int[] eastCorners = [6, 5, 1, 2];
    private static readonly int[] upCorners = [3, 7, 6, 2];
    private static readonly int[] downCorners = [4, 0, 1, 5];

    /// <summary>
    /// Projects the ground point onto the block model shadow map's plane and
    /// returns the color if an occluder plane sits more towards the light source
    /// than the ground point, which means the ground point is in shadow.
    /// </summary>
    public static Rgba32 CheckShadowMap(BlockModelShadowMap blockModelShadowMap,
        Point3D groundPoint, int blockX, int blockY, int blockZ)
    {
        // A map built from a model with no light-facing quads has no pixels, so nothing is in
        // shadow.
        if (blockModelShadowMap.PixelCount == 0)
        {
            return default;
        }

        var resolution = blockModelShadowMap.Resolution;
        // This must match the width computation in GetShadowMap exactly, because the map stores no
        // row length and the pixel index below depends on it. With a padded span of 16.02 and
        // resolution 4, the width is ceil(64.08) = 65.
        var width = (int)Math.Ceiling((blockModelShadowMap.MaxX - blockModelShadowMap.MinX) * resolution);

        if (width <= 0)
        {
            return default;
        }

        // Height is recovered from the pixel count, so a width that differs from the one used at
        // build time would shift every row rather than fail.
        var height = blockModelShadowMap.PixelCount / width;

        if (height <= 0)
        {
            return default;
        }

        // World coordinates relative to the block model's origin (16 = 1 block).
        var relative = new Point3D(
            (groundPoint.X - blockX) * 16.0,
            (groundPoint.Y - blockY) * 16.0,
            (groundPoint.Z - blockZ) * 16.0);

        // Example: ground X 10.25 in block 10 gives 4.0 model units.
        var relativeVector = relative.ToVector3D();

        // These use the same BasisU and BasisV the map was built with. The pixel-centre mapping in
        // RasterizeTriangleToShadowMap is the inverse of this step.
        var u = relativeVector.DotProduct(blockModelShadowMap.BasisU);
        var v = relativeVector.DotProduct(blockModelShadowMap.BasisV);

        var imgX = (int)Math.Floor((u - blockModelShadowMap.MinX) * resolution);
        var imgY = (int)Math.Floor((v - blockModelShadowMap.MinY) * resolution);

        // Casting to uint turns negative indices into huge values, so one comparison rejects both
        // points before the map and points past its end.
        if ((uint)imgX >= (uint)width || (uint)imgY >= (uint)height)
        {
            return default;
        }

        var pixelIndex = imgY * width + imgX;

        // Purely transparent occluders cast no shadow.
        var color = blockModelShadowMap.GetColor(pixelIndex);

        if (color.A == 0)
        {
            return default;
        }

        // Depth is measured along the ray, so a larger value lies further toward the light. Pixels
        // that no occluder touched keep negative infinity and can never shadow.
        var groundDepth = relativeVector.DotProduct(blockModelShadowMap.RayVector);

        // The ground point is in shadow only if an occluder is strictly more
        // towards the light source. Otherwise it's in light.
        if (blockModelShadowMap.OccluderDepths[pixelIndex] > groundDepth + ShadowDepthBias)
        {
            return color;
        }

        return default;
    }

    /// <summary>
    /// Gets the quads of the block model after applying element rotations.
    /// The verts chain is ordered neg-x, neg-y, neg-z (0), pos-x, neg-y, neg-z (1),
    /// pos-x, pos-y, neg-z (2), neg-x, pos-y, neg-z (3), neg-x, neg-y, pos-z (4),
    /// pos-x, neg-y, pos-z (5), pos-x, pos-y, pos-z (6), neg-x, pos-y, pos-z (7)
    /// </summary>
    public static BlockModelQuad[] GetQuads(IReadOnlyList<IBlockModelPart> blockModels,
        IReadOnlyDictionary<string, IRef<ITextureWithMetadata>?> loadedTextures, Viewpoint? viewPoint)
    {
        using var blockModelQuads = new ArrayPoolBufferWriter<BlockModelQuad>();

        foreach (var blockModel in blockModels)
        {
            if (blockModel.Elements is null)
            {
                continue;
            }

            foreach (var element in blockModel.Elements)
            {
                // An element missing From, To or Faces yields no quads.
                if (element is { From: not null, To: not null, Faces: not null })
                {
                    var x1 = element.From[0];
                    var y1 = element.From[1];
                    var z1 = element.From[2];

                    var x2 = element.To[0];
                    var y2 = element.To[1];
                    var z2 = element.To[2];

                    var p = new Span<Point3D>([
                        new(x1, y1, z1), // 0
                        new(x2, y1, z1), // 1
                        new(x2, y2, z1), // 2
                        new(x1, y2, z1), // 3
                        new(x1, y1, z2), // 4
                        new(x2, y1, z2), // 5
                        new(x2, y2, z2), // 6
                        new(x1, y2, z2)  // 7
                    ]);

                    // A missing or zero angle leaves the corners unrotated.
                    if (element.Rotation is { Angle: not null and not 0 })
                    {
                        // Rotation is done around an axis, relative to the origin.
                        // This means to rotate any corners of the block, we have to not rotate from the block center but from the
                        // origin (x = 8; y = 8; z = 8)

                        var origin = element.Rotation.Origin is not null
                            ? new Point3D(element.Rotation.Origin[0], element.Rotation.Origin[1],
                                element.Rotation.Origin[2])
                            : new Point3D(8, 8, 8);  // Default center of block

                        var rotationAxis = element.Rotation.Axis ?? Axis.Y;

                        var angle = Angle.FromDegrees(element.Rotation.Angle.Value);

                        var rescale = element.Rotation.Rescale ?? false;

                        Vector3D axisVector = rotationAxis switch
                        {
                            Axis.X => new Vector3D(1, 0, 0),
                            Axis.Y => new Vector3D(0, 1, 0),
                            Axis.Z => new Vector3D(0, 0, 1),
                            _ => new Vector3D(0, 1, 0)
                        };

                        for (var i = 0; i < p.Length; i++)
                        {
                            var d = p[i] - origin;

                            // Rescale (MC block.json "rescale"): stretch the axis least affected by
                            // the rotation so the whole face fits the block.
                            if (rescale)
                            {
                                // Example: 22.5 degrees gives about 1.082 and 45 degrees about
                                // 1.414. The stretch is applied before rotating, to the two axes
                                // perpendicular to the rotation axis.
                                var scale = 1.0 / Math.Cos(angle.Radians);

                                d = rotationAxis switch
                                {
                                    Axis.X => new Vector3D(d.X, d.Y * scale, d.Z * scale),
                                    Axis.Y => new Vector3D(d.X * scale, d.Y, d.Z * scale),
                                    Axis.Z => new Vector3D(d.X * scale, d.Y * scale, d.Z),
                                    _ => d
                                };
                            }

                            // Element rotation runs before the block-state rotation below, so the
                            // latter turns the already tilted element.
                            p[i] = origin + d.Rotate(axisVector, angle);
                        }
                    }

                    #region Display object in its block state rotation

                    // Block-state rotations run X, then Y, then Z about the block centre, each
                    // with the negated angle. Rotations do not commute, so reordering changes the
                    // result for combined values such as X 90 with Y 90.
                    if (blockModel.X is not null
                        || blockModel.Y is not null
                        || blockModel.Z is not null)
                    {
                        // Rotation is done around an axis, relative to the origin.
                        // This means to rotate any corners of the block, we have to not rotate from the block center but from the
                        // origin (x = 8; y = 8; z = 8)

                        var origin = new Point3D(8, 8, 8);

                        if (blockModel.X is not null and not 0)
                        {
                            var angle = Angle.FromDegrees(blockModel.X.Value);

                            var axisVector = new Vector3D(1, 0, 0);

                            for (var i = 0; i < p.Length; i++)
                            {
                                p[i] = origin + (p[i] - origin).Rotate(axisVector, -angle);
                            }
                        }

                        if (blockModel.Y is not null and not 0)
                        {
                            var angle = Angle.FromDegrees(blockModel.Y.Value);

                            var axisVector = new Vector3D(0, 1, 0);

                            for (var i = 0; i < p.Length; i++)
                            {
                                p[i] = origin + (p[i] - origin).Rotate(axisVector, -angle);
                            }
                        }

                        if (blockModel.Z is not null and not 0)
                        {
                            var angle = Angle.FromDegrees(blockModel.Z.Value);

                            var axisVector = new Vector3D(0, 0, 1);

                            for (var i = 0; i < p.Length; i++)
                            {
                                p[i] = origin + (p[i] - origin).Rotate(axisVector, -angle);
                            }
                        }
                    }

                    #endregion

                    // When a face has no UV of its own, its default UVs derive from the element's
                    // bounds. Example: an element spanning x 4..12 and y 0..8 gets north UVs from
                    // 4,8 to 12,16.
                    var facesWithCorners = new (IBlockModelElementFace? face, int[] cornerIndices, Action<Span<double>> populateDefaultUVs)[]
                    {
                        (element.Faces.North, northCorners, uvs =>
                        {
                            uvs[0] = 16 - x2; // northUV
                            uvs[1] = 16 - y2; // northVUstArt
                            uvs[2] = 16 - x1; // northUVEnd
                            uvs[3] = 16 - y1; // northVUEnd
                        }),
                        (element.Faces.South, southCorners, uvs =>
                        {
                            uvs[0] = x1; // southUV
                            uvs[1] = 16 - y2; // southVUstArt
                            uvs[2] = x2; // southUVEnd
                            uvs[3] = 16 - y1; // southVUEnd
                        }),
                        (element.Faces.West, westCorners, uvs =>
                        {
                            uvs[0] = z1; // westUV
                            uvs[1] = 16 - y2; // westVUstArt
                            uvs[2] = z2; // westUVEnd
                            uvs[3] = 16 - y1; // westVUEnd
                        }),
                        (element.Faces.East, eastCorners, uvs =>
                        {
                            uvs[0] = 16 - z2; // eastUV
                            uvs[1] = 16 - y2; // eastVUstArt
                            uvs[2] = 16 - z1; // eastUVEnd
                            uvs[3] = 16 - y1; // eastVUEnd
                        }),
                        (element.Faces.Up, upCorners, uvs =>
                        {
                            uvs[0] = x1; // upUV
                            uvs[1] = z1; // upVUstArt
                            uvs[2] = x2; // upUVEnd
                            uvs[3] = z2; // upVUEnd
                        }),
                        (element.Faces.Down, downCorners, uvs =>
                        {
                            uvs[0] = x1; // downUV
                            uvs[1] = 16 - z2; // downVUstArt
                            uvs[2] = x2; // downUVEnd
                            uvs[3] = 16 - z1; // downVUEnd
                        })
                    };

                    foreach (var face in facesWithCorners)
                    {
                        if (face.face is null)
                        {
                            continue;
                        }

                        // Grab the vertices (these are 3D corners of the block face)
                        var p0 = p[face.cornerIndices[0]];
                        var p1 = p[face.cornerIndices[1]];
                        var p2 = p[face.cornerIndices[2]];
                        var p3 = p[face.cornerIndices[3]];

                        // Calculate the face normal to determine if it faces the camera

                        var normal = (p1 - p0).CrossProduct(p2 - p1);

                        // The normal is taken after both rotations, so culling and UV lock see the
                        // final orientation.
                        if (viewPoint is not null)
                        {
                            // Determine if this triangle should be rendered based on view direction
                            // This performs backface culling when a viewpoint is set

                            var shouldRenderTriangle = viewPoint switch
                            {
                                Viewpoint.Top => normal.Y > 0,  // Looking down from +Y, show faces with normal pointing up
                                Viewpoint.North => normal.Z < 0, // Looking from -Z towards +Z, show faces with normal pointing -Z
                                Viewpoint.South => normal.Z > 0, // Looking from +Z towards -Z, show faces with normal pointing +Z
                                Viewpoint.West => normal.X < 0,  // Looking from -X towards +X, show faces with normal pointing -X
                                Viewpoint.East => normal.X > 0,  // Looking from +X towards -X, show faces with normal pointing +X
                                _ => throw new ArgumentOutOfRangeException(nameof(viewPoint), viewPoint, null)
                            };

                            if (!shouldRenderTriangle)
                            {
                                continue;
                            }
                        }

                        /*
                         * GRAB BLOCK TEXTURE AND TINT
                         */

                        IRef<Image<Rgba32>>? blockTexture = null;

                        if (loadedTextures is not null)
                        {

                            // A face whose path does not resolve, or whose texture did not load,
                            // still becomes a quad, with a null texture.
                            var blockTexturePath = ResolveTexturePath(face.face.Texture, blockModel);

                            if (blockTexturePath is not null
                                && loadedTextures.TryGetValue(blockTexturePath, out var blockTextureWithMetadataCloned))
                            {
                                blockTexture = blockTextureWithMetadataCloned?.Item.TextureImage;
                            }
                        }

                        /*
                         * PREPARE THE UV COORDINATES OF THE BLOCK TEXTURE (0.0 - 16.0)
                         */

                        var uv = new Point2D[4];

                        // UV lock ignores both the face's own UV and the element defaults. It
                        // projects the rotated corner positions instead.
                        if (blockModel.UvLock == true)
                        {
                            // Standard Minecraft resource packs treat UV 0..16 as mapped directly onto world XZ and XY coords inside a 1x1x1 (16x16x16) space.
                            // This is the "UV-lock mapping" applied when the block face direction determines projection.

                            var dir = GetDirectionFromNormal(normal);

                            uv[0] = GetStandardUVForVertex(dir, p0);
                            uv[1] = GetStandardUVForVertex(dir, p1);
                            uv[2] = GetStandardUVForVertex(dir, p2);
                            uv[3] = GetStandardUVForVertex(dir, p3);
                        }
                        else if (face.face.Uv is not null)
                        {
                            var u = face.face.Uv;

                            // UV order follows the corner order. Corner 0 takes (u start, v
                            // start), corner 1 (u start, v end), corner 2 (u end, v end) and
                            // corner 3 (u end, v start).
                            uv[0] = new Point2D(u[0], u[1]);
                            uv[1] = new Point2D(u[0], u[3]);
                            uv[2] = new Point2D(u[2], u[3]);
                            uv[3] = new Point2D(u[2], u[1]);
                        }
                        else
                        {
                            var defaultUVs = new Span<double>([0, 0, 0, 0]);

                            face.populateDefaultUVs(defaultUVs);

                            uv[0] = new Point2D(defaultUVs[0], defaultUVs[1]);
                            uv[1] = new Point2D(defaultUVs[0], defaultUVs[3]);
                            uv[2] = new Point2D(defaultUVs[2], defaultUVs[3]);
                            uv[3] = new Point2D(defaultUVs[2], defaultUVs[1]);
                        }

                        if (face.face.Rotation is not null and not 0)
                        {
                            // Rotate the UVs by the specified face rotation.
                            // The MC block/element face rotation property is CLOCKWISE.

                            var numRotations = (face.face.Rotation.Value / 90) % 4;

                            // The copy is needed because writing in place would overwrite values
                            // still to be read. Example: rotation 90 gives 1, so each UV moves one
                            // corner forward and corner 1 takes what corner 0 had. A rotation of
                            // 270 gives 3.
                            var originalUVs = new Point2D[4];

                            uv.CopyTo(originalUVs);

                            for (var i = 0; i < 4; i++)
                            {
                                uv[(i + numRotations) % 4] = originalUVs[i];
                            }
                        }

                        /*
                         * PREPARE THE TINT (FOR BIOME COLORS)
                         */

                        var tintNum = face.face.TintIndex ?? -1;

                        var blockModelVerts = new Vertex[]
                        {
                            new() { WorldPos = p0, UV = uv[0] },
                            new() { WorldPos = p1, UV = uv[1] },
                            new() { WorldPos = p2, UV = uv[2] },
                            new() { WorldPos = p3, UV = uv[3] }
                        };

                        // Each quad gets its own texture reference through Clone, so every
                        // returned quad's Texture must be disposed. Render and GetShadowMap do
                        // this.
                        blockModelQuads.Write(new()
                        {
                            Verts = blockModelVerts,
                            TintIndex = tintNum,
                            Texture = blockTexture?.Clone(),
                            Color = face.face.Color,
                        });
                    }
                }
            }
        }

        // ToArray copies the quads out before the pooled storage is returned when the writer is
        // disposed.
        return blockModelQuads.WrittenMemory.ToArray();
    }

    public static BlockModelShadowMap GetShadowMap(IReadOnlyList<IBlockModelPart> blockModels,
        UnitVector3D rayVector,
        IReadOnlyDictionary<string, IRef<ITextureWithMetadata>?> loadedTextures, int resolution,
        BlockModelShadowMapMode mode = BlockModelShadowMapMode.Bitmask)
    {
        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }

        // In this 2D shadow map, the block model will act as this "hole" in a "sheet of paper" that's standing still,
        // and the background will be the blocks potentially being light or dark (*in shadow*), respectively.
        // The ray vector will be the direction from the background to the block model, and will be used to determine the shadow map.

        var rayVector3D = rayVector.ToVector3D();

        // Create orthogonal basis vectors for the plane perpendicular to ray
        var arbitraryVector = Math.Abs(rayVector3D.X) < 0.9
            ? new Vector3D(1.0, 0.0, 0.0)
            : new Vector3D(0.0, 1.0, 0.0);

        // The helper axis is X unless the ray lies within about 26 degrees of X. This keeps the
        // cross product away from zero length.
        var basisU = rayVector3D.CrossProduct(arbitraryVector);
        basisU = basisU.Normalize().ToVector3D();
        // The ray is unit length and perpendicular to basisU, so this product is perpendicular to
        // both. Together with the ray it forms an orthonormal frame for (u, v, depth).
        var basisV = rayVector3D.CrossProduct(basisU);
        basisV = basisV.Normalize().ToVector3D();

        // A null viewpoint keeps every face. Culling toward the light happens below instead.
        var quads = GetQuads(blockModels, loadedTextures, null);

        // Project quads onto shadow map plane and compute bounds
        var minU = double.MaxValue;
        var maxU = double.MinValue;
        var minV = double.MaxValue;
        var maxV = double.MinValue;

        var projectedQuads = new List<(Point2D[] points, double[] depths, IRef<Image<Rgba32>>? texture, Point2D[] uvs, Rgba32? color)>();

        foreach (var quad in quads)
        {
            var v0 = quad.Verts[0].WorldPos;
            var v1 = quad.Verts[1].WorldPos;
            var v2 = quad.Verts[2].WorldPos;

            // Calculate normal vector of the triangle
            var normal = (v1 - v0).CrossProduct(v2 - v1);

            // If the dot product isn't positive, the surface doesn't face the light
            if (normal.DotProduct(rayVector3D) <= 0)
            {
                // GetQuads cloned the texture for this quad, so a culled quad must release it
                // here.
                quad.Texture?.Dispose();
                continue;
            }

            var points = new Point2D[4];
            var depths = new double[4];
            var uvs = new Point2D[4];

            for (var i = 0; i < 4; i++)
            {
                var v = quad.Verts[i].WorldPos;

                var u = v.ToVector3D().DotProduct(basisU);

                var vCoord = v.ToVector3D().DotProduct(basisV);

                points[i] = new(u, vCoord);

                depths[i] = v.ToVector3D().DotProduct(rayVector3D);

                uvs[i] = quad.Verts[i].UV;

                minU = Math.Min(minU, u);
                maxU = Math.Max(maxU, u);

                minV = Math.Min(minV, vCoord);
                maxV = Math.Max(maxV, vCoord);
            }

            projectedQuads.Add((points, depths, quad.Texture, uvs, quad.Color));
        }

        // Empty block means no occluding planes at all → nothing is ever in shadow.
        if (!projectedQuads.Any())
        {
            // Zero pixels and zero bounds. CheckShadowMap returns no shadow for such a map before
            // reading anything else.
            return CreateBlockModelShadowMap(mode, 0, [], rayVector, resolution, 0, 0, 0, 0, basisU, basisV);
        }

        // Add some padding
        const double padding = 0.01;

        // Padding is in model units. Example: U bounds 0..16 at resolution 4 become -0.01..16.01,
        // giving a width of ceil(64.08) = 65.
        minU -= padding;
        maxU += padding;
        minV -= padding;
        maxV += padding;

        var width = (int)Math.Ceiling((maxU - minU) * resolution);
        var height = (int)Math.Ceiling((maxV - minV) * resolution);

        // A flat projection still gets one pixel per axis, so the buffers are never empty past
        // this point.
        if (width <= 0)
        {
            width = 1;
        }

        if (height <= 0)
        {
            height = 1;
        }

        var pixelCount = width * height;

        // Only the buffer for the chosen mode is allocated. The rasterizer's null-forgiving writes
        // rely on this pairing.
        var bits = mode is BlockModelShadowMapMode.Bitmask ? new BitArray(pixelCount) : null;
        var alphaValues = mode is BlockModelShadowMapMode.Alpha ? new byte[pixelCount] : null;
        var colors = mode is BlockModelShadowMapMode.Color ? new Rgba32[pixelCount] : null;

        // Along the ray, the nearest occluder plane casts the shadow.
        var occluderDepths = new float[pixelCount];
        // Negative infinity lets the first covering texel always win. Larger depths lie further
        // along the ray, toward the light, which is the same order CheckShadowMap compares in.
        Array.Fill(occluderDepths, float.NegativeInfinity);

        // Rasterize all triangles
        foreach (var (points, depths, texture, uvs, color) in projectedQuads)
        {
            if (texture is null && color is null)
            {
                // A quad with neither texture nor color casts no shadow.
                continue;
            }

            RasterizeToShadowMap(points, depths, texture?.Item, color, uvs, mode, bits, alphaValues, colors, occluderDepths, width, height, minU, minV, resolution);

            // The map keeps no texture reference, so the clone is released right after
            // rasterizing.
            texture?.Dispose();
        }

        return new(mode, bits, alphaValues, colors, occluderDepths, rayVector, resolution, minU, maxU, minV, maxV, basisU, basisV);
    }

    private static BlockModelShadowMap CreateBlockModelShadowMap(BlockModelShadowMapMode mode, int pixelCount,
        float[] occluderDepths, UnitVector3D rayVector, int resolution, double minX, double maxX, double minY, double maxY, Vector3D basisU, Vector3D basisV)
        => new(mode,
            mode is BlockModelShadowMapMode.Bitmask ? new BitArray(pixelCount) : null,
            mode is BlockModelShadowMapMode.Alpha ? new byte[pixelCount] : null,
            mode is BlockModelShadowMapMode.Color ? new Rgba32[pixelCount] : null,
            occluderDepths, rayVector, resolution, minX, maxX, minY, maxY, basisU, basisV);

    /// <summary>
    /// Loads the textures referenced by the block models into <paramref name="loadedTextures" />.
    /// Texture loading is async, so it's kept out of <see cref="GetQuads" />.
    /// </summary>
    public static async Task LoadTextures(IReadOnlyList<IBlockModelPart> blockModels,
        ConcurrentDictionary<string, IRef<ITextureWithMetadata>?> loadedTextures,
        ITextureWithMetadataSource textureSource)
    {
        // Texture paths already being loaded, with their loading tasks.
        var tasks = new Dictionary<string, Task>();

        // These six pooled slots are reused for every element's faces. The finally block returns
        // them even when loading throws.
        var facesMem = Allocator<IBlockModelElementFace>.Shared.Allocate(6);

        try
        {
            foreach (var blockModel in blockModels)
            {
                if (blockModel.Elements is null)
                {
                    continue;
                }

                foreach (var element in blockModel.Elements)
                {
                    if (element.Faces is null)
                    {
                        continue;
                    }

                    var faces = facesMem.Memory.Span;

                    // From the given block model, grab all the textures from all 6 faces
                    // (north, south, west, east, up, down)

                    faces[0] = element.Faces.North;
                    faces[1] = element.Faces.South;
                    faces[2] = element.Faces.West;
                    faces[3] = element.Faces.East;
                    faces[4] = element.Faces.Up;
                    faces[5] = element.Faces.Down;

                    for (var i = 0; i < 6; ++i)
                    {
                        var face = facesMem.Memory.Span[i];

                        if (face is null || face.Texture is null)
                        {
                            continue;
                        }

                        var blockTexturePath = ResolveTexturePath(face.Texture, blockModel);

                        if (blockTexturePath is null)
                        {
                            continue;
                        }

                        // Each resolved path is loaded at most once per call, even when many faces
                        // share it.
                        if (tasks.ContainsKey(blockTexturePath))
                        {
                            continue;
                        }

                        // Load texture in another thread.
                        tasks.Add(blockTexturePath, Task.Run(async () =>
                        {
                            var blockTextureWithMetadata = await textureSource.GetTextureImage(blockTexturePath)
                                .ConfigureAwait(false);

                            if (blockTextureWithMetadata is not null)
                            {
                                // Loads run on thread-pool threads in parallel, hence the
                                // concurrent dictionary. A clone is stored, and the dictionary's
                                // owner disposes it, as Render does. A path whose texture comes
                                // back null gets no entry, so its faces get no texture.
                                loadedTextures[blockTexturePath] = blockTextureWithMetadata.Value.Clone();
                            }
                        }));
                    }
                }
            }

            // WhenAll waits for every load. If any load faulted, its exception is rethrown here
            // after all loads have finished.
            await Task.WhenAll(tasks.Values).ConfigureAwait(false);
        }
        finally
        {
            facesMem?.Dispose();
        }
    }

    /// <summary>
    /// Renders the given Minecraft block models into the given destination texture (image).
    /// The block model is centered in the given destination texture, with the given destination size.
    /// Right now the block models must be of 1x1x1 (16x16x16) size.
    /// </summary>
    /// <remarks>
    /// Pretty much done exactly the same way as in the isometric voxel renderer
    /// in the World Explorer, but just (optionally) part of a 3D scene.
    /// </remarks>
    /// <param name="blockModels">The (single) block model, normally from one block in the Minecraft world.</param>
    /// <param name="destImage">Destination image to render to.</param>
    /// <param name="destPixelX">Left output pixel X offset within destImage.</param>
    /// <param name="destPixelY">Top output pixel Y offset within destImage.</param>
    /// <param name="destSize">Size of the rendering, in pixels.</param>
    /// <param name="tints">Array of tint colors for different biomes, specific per block type.</param>
    /// <param name="depthBuffer">The depth buffer is used to store the topmost/nearest pixels, while not overwriting anything closer, which way creates the scene.</param>
    /// <param name="textureSource">The texture source to load block textures from.</param>
    /// <param name="viewPoint">Viewpoint to use for rendering.</param>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public static async Task Render(IReadOnlyList<IBlockModelPart> blockModels, Image<Rgba32> destImage,
        int destPixelX, int destPixelY, int destSize, Rgb24[] tints, float[]? depthBuffer, ITextureWithMetadataSource textureSource, Viewpoint viewPoint = Viewpoint.Top)
    {
        // Maps the 16-unit block onto destSize pixels. Example: destSize 32 gives 2 pixels per
        // unit.
        var scale = destSize / 16.0;

        var loadedTextures = new ConcurrentDictionary<string, IRef<ITextureWithMetadata>?>();

        // Starts empty so the finally block can run even if loading throws before any quads exist.
        BlockModelQuad[] quads = [];

        try
        {
            await LoadTextures(blockModels, loadedTextures, textureSource).ConfigureAwait(false);

            // Render all block models

            if (!destImage.DangerousTryGetSinglePixelMemory(out var destMem))
            {
                // Without contiguous pixel memory nothing is drawn. The finally block still
                // releases the textures.
                return;
            }

            var destBuffer = destMem.Span;
            var imgWidth = destImage.Width;
            var imgHeight = destImage.Height;

            // A supplied buffer must hold at least imgWidth * imgHeight entries.
            depthBuffer ??= new float[imgWidth * imgHeight];

            // The buffer is reset on every call, including one passed in, so depth from earlier
            // calls does not carry over.
            Array.Fill(depthBuffer, float.MinValue);

            quads = GetQuads(blockModels, loadedTextures, viewPoint);

            foreach (var quad in quads)
            {
                // Faces without a texture are not drawn here. A face color alone only affects the
                // shadow map.
                if (quad.Texture is null)
                {
                    continue;
                }

                // Convert tint index to Rgb32 if valid, otherwise null

                Rgb24? tintValue = quad.TintIndex >= 0 && quad.TintIndex < tints.Length
                    ? tints[quad.TintIndex]
                    : null;

                // Rasterize the two triangles for the quad (0,1,2) and (0,2,3)

                var verts = quad.Verts;

                RasterizeTriangle(verts[0], verts[1], verts[2], quad.Texture.Value.Item, tintValue,
                    destBuffer, imgWidth, imgHeight, depthBuffer, destPixelX, destPixelY,
                    scale, viewPoint);

                RasterizeTriangle(verts[0], verts[2], verts[3], quad.Texture.Value.Item, tintValue,
                    destBuffer, imgWidth, imgHeight, depthBuffer, destPixelX, destPixelY,
                    scale, viewPoint);
            }

            // ... for all block models
        }
        finally
        {
            // Dispose cloned textures.

            foreach (var quad in quads)
            {
                // Quads hold clones separate from the dictionary entries, so both sets are
                // disposed.
                quad.Texture?.Dispose();
            }

            foreach (var (_, loadedTexture) in loadedTextures)
            {
                if (loadedTexture is null)
                {
                    continue;
                }

                loadedTexture.Value.Dispose();
            }
        }
    }

    /// <summary>
    /// Translates a surface normal vector into one of the six cardinal directions.
    /// </summary>
    /// <param name="normal">The normal vector to translate.</param>
    /// <returns>The direction the normal vector is facing.</returns>
    internal static Direction GetDirectionFromNormal(Vector3D normal)
    {
        var nx = normal.X;
        var ny = normal.Y;
        var nz = normal.Z;

        var absX = Math.Abs(nx);
        var absY = Math.Abs(ny);
        var absZ = Math.Abs(nz);

        // Ties go to X, then Y, so a normal like (1, 1, 0) reads as East. A zero vector falls into
        // this first branch and gives West.
        if (absX >= absY && absX >= absZ)
        {
            return nx > 0 ? Direction.East : Direction.West;
        }

        if (absY >= absX && absY >= absZ)
        {
            return ny > 0 ? Direction.Up : Direction.Down;
        }

        return nz > 0 ? Direction.South : Direction.North;
    }

    /// <summary>
    /// Gets the standard Minecraft UV coordinate (0-16) for each corner of a unit cube at the origin,
    /// used when render the texture on a block face.
    /// </summary>
    private static Point2D GetStandardUVForVertex(Direction direction, Point3D p)
    {
        // Each face spans the full UV range 0-16
        return direction switch
        {
            Direction.North =>  // -Z face
                new Point2D(16.0 - p.X, 16.0 - p.Y),  // face normal -Z, U is X, V is inverted Y
            Direction.South =>  // +Z face
                new Point2D(p.X, 16.0 - p.Y),         // face normal +Z, U is X, V is inverted Y
            Direction.West =>  // -X face
                new Point2D(p.Z, 16.0 - p.Y),         // face normal -X, U is Z, V is inverted Y
            Direction.East =>  // +X face
                new Point2D(16.0 - p.Z, 16.0 - p.Y),  // face normal +X, U is Z, V is inverted Y
            Direction.Up =>  // +Y face
                new Point2D(p.X, p.Z),                // face normal +Y, U is X, V is Z
            Direction.Down =>  // -Y face
                new Point2D(p.X, 16.0 - p.Z),         // face normal -Y, U is X, V is inverted Z
            _ => new Point2D(0.0, 0.0)
        };
    }

    /// <summary>
    /// Rasterizes a quad (two triangles) into the shadow map.
    /// </summary>
    private static void RasterizeToShadowMap(Point2D[] points, double[] depths,
        Image<Rgba32>? texture, Rgba32? color, Point2D[] uvs, BlockModelShadowMapMode mode,
        BitArray? bits, byte[]? alphaValues, Rgba32[]? colors, float[] occluderDepths,
        int width, int height, double minX, double minY, int resolution)
    {
        // Triangle 1 (0, 1, 2)
        RasterizeTriangleToShadowMap(
            points[0], points[1], points[2], depths[0], depths[1], depths[2],
            uvs[0], uvs[1], uvs[2], texture, color, mode, bits, alphaValues, colors,
            occluderDepths, width, height, minX, minY, resolution
        );

        // Triangle 2 (0, 2, 3)
        RasterizeTriangleToShadowMap(
            points[0], points[2], points[3], depths[0], depths[2], depths[3],
            uvs[0], uvs[2], uvs[3], texture, color, mode, bits, alphaValues, colors,
            occluderDepths, width, height, minX, minY, resolution
        );
    }

    /// <summary>
    /// Rasterizes a single triangle into the output image and depth buffer.
    /// The first 3 vertices of the given quad are used to create the triangle.
    /// </summary>
    private static void RasterizeTriangle(
        Vertex v0,
        Vertex v1,
        Vertex v2,
        Image<Rgba32> texture,
        Rgb24? tint,
        Span<Rgba32> pixels,
        int imgWidth, int imgHeight,
        float[] depthBuffer,
        int destPixelX, int destPixelY,
        double scale, Viewpoint viewPoint)
    {
        // Project 3D vertices to 2D screen space (voxel/ortho projection)

        double screenX0, screenY0, depth0, screenX1, screenY1, depth1, screenX2, screenY2, depth2;

        // Each view maps model space so that a larger depth is nearer the viewer and screen Y
        // grows downward. Example, Top with scale 2 and offset 0: vertex (4, 10, 8) lands at (8,
        // 16) with depth 10.
        switch (viewPoint)
        {
            case Viewpoint.Top: // Default to what the world explorer renders
                screenX0 = v0.WorldPos.X * scale + destPixelX;
                screenY0 = v0.WorldPos.Z * scale + destPixelY;
                depth0 = v0.WorldPos.Y; // Depth (height)

                screenX1 = v1.WorldPos.X * scale + destPixelX;
                screenY1 = v1.WorldPos.Z * scale + destPixelY;
                depth1 = v1.WorldPos.Y;

                screenX2 = v2.WorldPos.X * scale + destPixelX;
                screenY2 = v2.WorldPos.Z * scale + destPixelY;
                depth2 = v2.WorldPos.Y;
                break;

            // North looks from -Z, so X is mirrored to keep the image unflipped, and depth is 16 -
            // Z.
            case Viewpoint.North:
                screenX0 = (16 - v0.WorldPos.X) * scale + destPixelX;
                screenY0 = (16 - v0.WorldPos.Y) * scale + destPixelY;
                depth0 = 16 - v0.WorldPos.Z;

                screenX1 = (16 - v1.WorldPos.X) * scale + destPixelX;
                screenY1 = (16 - v1.WorldPos.Y) * scale + destPixelY;
                depth1 = 16 - v1.WorldPos.Z;

                screenX2 = (16 - v2.WorldPos.X) * scale + destPixelX;
                screenY2 = (16 - v2.WorldPos.Y) * scale + destPixelY;
                depth2 = 16 - v2.WorldPos.Z;
                break;

            case Viewpoint.South:
                screenX0 = v0.WorldPos.X * scale + destPixelX;
                screenY0 = (16 - v0.WorldPos.Y) * scale + destPixelY;
                depth0 = v0.WorldPos.Z;

                screenX1 = v1.WorldPos.X * scale + destPixelX;
                screenY1 = (16 - v1.WorldPos.Y) * scale + destPixelY;
                depth1 = v1.WorldPos.Z;

                screenX2 = v2.WorldPos.X * scale + destPixelX;
                screenY2 = (16 - v2.WorldPos.Y) * scale + destPixelY;
                depth2 = v2.WorldPos.Z;
                break;

            case Viewpoint.West:
                screenX0 = v0.WorldPos.Z * scale + destPixelX;
                screenY0 = (16 - v0.WorldPos.Y) * scale + destPixelY;
                depth0 = 16 - v0.WorldPos.X;

                screenX1 = v1.WorldPos.Z * scale + destPixelX;
                screenY1 = (16 - v1.WorldPos.Y) * scale + destPixelY;
                depth1 = 16 - v1.WorldPos.X;

                screenX2 = v2.WorldPos.Z * scale + destPixelX;
                screenY2 = (16 - v2.WorldPos.Y) * scale + destPixelY;
                depth2 = 16 - v2.WorldPos.X;
                break;

            case Viewpoint.East:
                screenX0 = (16 - v0.WorldPos.Z) * scale + destPixelX;
                screenY0 = (16 - v0.WorldPos.Y) * scale + destPixelY;
                depth0 = v0.WorldPos.X;

                screenX1 = (16 - v1.WorldPos.Z) * scale + destPixelX;
                screenY1 = (16 - v1.WorldPos.Y) * scale + destPixelY;
                depth1 = v1.WorldPos.X;

                screenX2 = (16 - v2.WorldPos.Z) * scale + destPixelX;
                screenY2 = (16 - v2.WorldPos.Y) * scale + destPixelY;
                depth2 = v2.WorldPos.X;
                break;

            default:
                throw new ArgumentOutOfRangeException(nameof(viewPoint), viewPoint, null);
        }

        // Bounding Box

        var minX = (int)Math.Floor(Math.Min(screenX0, Math.Min(screenX1, screenX2)));
        var maxX = (int)Math.Ceiling(Math.Max(screenX0, Math.Max(screenX1, screenX2)));

        var minY = (int)Math.Floor(Math.Min(screenY0, Math.Min(screenY1, screenY2)));
        var maxY = (int)Math.Ceiling(Math.Max(screenY0, Math.Max(screenY1, screenY2)));

        // Clip to image bounds

        minX = Math.Max(minX, 0);
        // Clipping is to the whole image, not to the destSize square, so geometry outside 0..16
        // can draw past that square.
        maxX = Math.Min(maxX, imgWidth - 1);
        minY = Math.Max(minY, 0);
        maxY = Math.Min(maxY, imgHeight - 1);

        // Edge function (barycentric) denominator

        var denominator = (screenY1 - screenY2) * (screenX0 - screenX2)
                          + (screenX2 - screenX1) * (screenY0 - screenY2);

        // Early-out if triangle is degenerate (area ~0)
        if (Math.Abs(denominator) < 1e-9)
        {
            return;
        }

        // Get texture as contiguous buffer

        if (!texture.DangerousTryGetSinglePixelMemory(out var mem))
        {
            throw new InvalidOperationException("texture.SinglePixelMemory failed");
        }

        var texBuffer = mem.Span;

        // For each pixel in bounding box
        for (var py = minY; py <= maxY; ++py)
        {
            for (var px = minX; px <= maxX; ++px)
            {
                // Sampling happens at pixel centres. Pixels on the diagonal shared by a quad's two
                // triangles pass for both.
                var fx = px + 0.5;
                var fy = py + 0.5;

                // Compute barycentric coords
                var alpha = ((screenY1 - screenY2) * (fx - screenX2) +
                             (screenX2 - screenX1) * (fy - screenY2)) / denominator;

                var beta = ((screenY2 - screenY0) * (fx - screenX2) +
                            (screenX0 - screenX2) * (fy - screenY2)) / denominator;

                var gamma = 1.0 - alpha - beta;

                // Check if inside triangle
                if (alpha < 0 || beta < 0 || gamma < 0)
                {
                    continue; // outside triangle
                }

                // Interpolate depth
                var interpolatedDepth = alpha * depth0 + beta * depth1 + gamma * depth2;

                // Depth test (use depth buffer indexing correctly)
                var bufferIndex = py * imgWidth + px;

                // Equal depth does not overwrite, so among coplanar texels the first one written
                // stays.
                if (interpolatedDepth <= depthBuffer[bufferIndex])
                {
                    continue; // fails depth test - something is in front in the depth buffer
                }

                // Interpolate UVs
                var uvX = alpha * v0.UV.X + beta * v1.UV.X + gamma * v2.UV.X;
                var uvY = alpha * v0.UV.Y + beta * v1.UV.Y + gamma * v2.UV.Y;

                // Minecraft UVs are between 0-16
                var texX = (int)Math.Floor(uvX * texture.Width / 16);
                // Example: with a 16-pixel-wide texture, UV 7.5 gives texel 7, and with a 32-pixel
                // one, texel 15. UV 16 lands one past the edge, which the clamp below absorbs.
                var texY = (int)Math.Floor(uvY * texture.Height / 16);

                // Clamp texture coordinates to texture bounds
                texX = Math.Clamp(texX, 0, texture.Width - 1);
                texY = Math.Clamp(texY, 0, texture.Height - 1);

                // Calculate texture buffer index
                var texIndex = texY * texture.Width + texX;

                var texColor = texBuffer[texIndex];

                // Skip fully transparent texel (e.g., air)
                if (texColor.A == 0)
                {
                    continue;
                }

                // Apply tint if present
                if (tint is not null)
                {
                    // Integer multiply, then divide by 255. Example: 200 with tint 128 gives 100.
                    // Alpha is kept, and the texel is then written as is, with no blending against
                    // what was there.
                    texColor.R = (byte)(texColor.R * tint.Value.R / 255);
                    texColor.G = (byte)(texColor.G * tint.Value.G / 255);
                    texColor.B = (byte)(texColor.B * tint.Value.B / 255);
                }

                // Write to output pixel
                pixels[bufferIndex] = texColor;

                // Update depth buffer
                depthBuffer[bufferIndex] = (float)interpolatedDepth;
            }
        }
    }
    
    /// <summary>
    /// Rasterizes a single triangle into the shadow map, which determines if the background is in shadow or not.
    /// </summary>
    private static void RasterizeTriangleToShadowMap(Point2D p0, Point2D p1, Point2D p2, double depth0, double depth1, double depth2,
        Point2D uv0, Point2D uv1, Point2D uv2, Image<Rgba32>? texture, Rgba32? color, BlockModelShadowMapMode mode,
        BitArray? bits, byte[]? alphaValues, Rgba32[]? colors, float[] occluderDepths, int width, int height, double minX, double minY, int resolution)
    {
        // Bounding Box mapped to Pixel coordinates
        var minPX = (int)Math.Floor((Math.Min(p0.X, Math.Min(p1.X, p2.X)) - minX) * resolution);
        // Plane coordinates become pixels by subtracting the map minimum and scaling by the
        // resolution. The loop below inverts this at pixel centres.
        var maxPX = (int)Math.Ceiling((Math.Max(p0.X, Math.Max(p1.X, p2.X)) - minX) * resolution);

        var minPY = (int)Math.Floor((Math.Min(p0.Y, Math.Min(p1.Y, p2.Y)) - minY) * resolution);
        var maxPY = (int)Math.Ceiling((Math.Max(p0.Y, Math.Max(p1.Y, p2.Y)) - minY) * resolution);

        // Clip to image bounds

        minPX = Math.Max(0, minPX);
        maxPX = Math.Min(width - 1, maxPX);

        minPY = Math.Max(0, minPY);
        maxPY = Math.Min(height - 1, maxPY);

        // Edge function (barycentric) denominator

        var denominator = (p1.Y - p2.Y) * (p0.X - p2.X) + (p2.X - p1.X) * (p0.Y - p2.Y);

        // Early-out if triangle is degenerate (area ~0)
        if (Math.Abs(denominator) < 1e-9)
        {
            return;
        }

        var invDenominator = 1 / denominator;

        // l0 and m0 are the x and y derivatives of alpha, and l1 and m1 those of beta, so ddα and
        // ddβ are the depth change per plane unit. Example: resolution 4 with slope 1 in x and 0
        // in y gives a margin of 0.125.
        var l0 = (p1.Y - p2.Y) * invDenominator;
        var m0 = (p2.X - p1.X) * invDenominator;
        var l1 = (p2.Y - p0.Y) * invDenominator;
        var m1 = (p0.X - p2.X) * invDenominator;

        // Depth gradients across the shadow map plane
        var ddα = l0 * (depth0 - depth2) + l1 * (depth1 - depth2);
        var ddβ = m0 * (depth0 - depth2) + m1 * (depth1 - depth2);

        // Each sample is pulled back by the depth change across half a pixel,
        // so a slanted occluder doesn't shadow its own surface.
        var depthMargin = 0.5 / resolution * (Math.Abs(ddα) + Math.Abs(ddβ));

        // For each pixel in bounding box
        for (var py = minPY; py <= maxPY; ++py)
        {
            for (var px = minPX; px <= maxPX; ++px)
            {
                var x = minX + (px + 0.5) / resolution;
                var y = minY + (py + 0.5) / resolution;

                // Compute barycentric coords
                var alpha = ((p1.Y - p2.Y) * (x - p2.X) + (p2.X - p1.X) * (y - p2.Y)) / denominator;
                var beta  = ((p2.Y - p0.Y) * (x - p2.X) + (p0.X - p2.X) * (y - p2.Y)) / denominator;
                var gamma = 1.0 - alpha - beta;

                // Check if inside triangle
                if (alpha < 0 || beta < 0 || gamma < 0)
                {
                    continue; // outside triangle
                }

                // Get the color if any in the texture
                var c = color ?? new(0, 0, 0, 255);

                // A texture overrides the face color entirely. Without a texture, the face color
                // becomes a flat occluder. The caller never passes both as null.
                if (texture is not null)
                {
                    // Interpolate UVs
                    var u = alpha * uv0.X + beta * uv1.X + gamma * uv2.X;
                    var v = alpha * uv0.Y + beta * uv1.Y + gamma * uv2.Y;

                    var texX = (int)Math.Floor(u * texture.Width / 16);
                    var texY = (int)Math.Floor(v * texture.Height / 16);

                    texX = Math.Clamp(texX, 0, texture.Width - 1);
                    texY = Math.Clamp(texY, 0, texture.Height - 1);

                    c = texture[texX, texY];
                }

                // Skip fully transparent texel (e.g., air)
                if (c.A == 0)
                {
                    continue;
                }

                // Pixel buffer index
                var bufferIndex = py * width + px;

                // Interpolate the depth along the ray
                var fDepth = (float)(alpha * depth0 + beta * depth1 + gamma * depth2 - depthMargin);

                // Only the nearest occluder plane (along the ray) casts the shadow.
                if (fDepth <= occluderDepths[bufferIndex])
                {
                    // A greater depth is nearer the light, so an occluder already written nearer
                    // than this one keeps its value.
                    continue;
                }

                occluderDepths[bufferIndex] = fDepth;

                switch (mode)
                {
                    // Exactly one buffer exists per mode, matching the allocation in GetShadowMap.
                    case BlockModelShadowMapMode.Bitmask:
                        bits!.Set(bufferIndex, true);
                        break;
                    case BlockModelShadowMapMode.Alpha:
                        alphaValues![bufferIndex] = c.A;
                        break;
                    case BlockModelShadowMapMode.Color:
                        colors![bufferIndex] = c;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
                }
            }
        }
    }

    /// <summary>
    /// Follows "#" references until it reaches a value without "#". It returns null for a null
    /// reference or a key this part does not define.
    /// </summary>
    private static string? ResolveTexturePath(string? textureRef, IBlockModelPart modelPart)
    {
        if (textureRef is null)
        {
            return null;
        }

        if (!textureRef.StartsWith("#"))
        {
            // It's a direct path to a texture, e.g. "minecraft:block/half_transparent_block"
            return textureRef;
        }

        var key = textureRef[1..]; // remove "#"

        // Lookups use only this part's Textures. Example: "#side" mapping to "#all", which maps to
        // a plain path, resolves to that path.
        if (modelPart.Textures is not null && modelPart.Textures.TryGetValue(key, out var value))
        {
            // Actual path to the texture, let's resolve it (go backwards)
            return ResolveTexturePath(value, modelPart);
        }

        // This may happen if there's a reference to a texture that's not defined in the texture mappings.
        return null;
    }
}
