/*
 * Turns block-state model parts into textured quads. GetQuads builds the eight corners of each
 * element's box, applies the element's own rotation and then the reference's X, Y and Z rotations
 * about the block centre, and emits one quad per present face, with UVs, tint and a deduplicated
 * texture path index. The face can be skipped by the optional viewpoint test. The
 * GetQuadsWithTextures overloads then swap each part's texture path list for cloned texture
 * references looked up in a dictionary, keeping the same index positions. Coordinates are in 0–16
 * block units throughout.
 */
using System.Buffers;
using CommunityToolkit.HighPerformance;
using CommunityToolkit.HighPerformance.Buffers;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;

namespace Peltafen.Core.Isometric;

public static class RenderQuadGenerator
{
    /// <summary>
    /// Corner indices into the eight-point array built below. Indices 0–3 lie at z1 and 4–7 at z2,
    /// so North is the z1 face, South z2, West x1, East x2, Up y2 and Down y1. The listed order
    /// sets both the UV assignment and the winding, and so the sign of the cross-product normal
    /// used for culling.
    /// </summary>
    private static readonly int[] NorthCorners = [2, 1, 0, 3];
    private static readonly int[] SouthCorners = [7, 4, 5, 6];
    private static readonly int[] WestCorners = [3, 0, 4, 7];
    private static readonly int[] EastCorners = [6, 5, 1, 2];
    private static readonly int[] UpCorners = [3, 7, 6, 2];
    private static readonly int[] DownCorners = [4, 0, 1, 5];

    /// <summary>
    /// Built once when the type initialises, with no viewpoint culling.
    /// </summary>
    public static MultipartRenderQuadsWithTextures OpaqueFullCube { get; } =
        GetQuadsWithTextures(BlockStateModels.OpaqueFullCube);

    public static MultipartRenderQuadsWithTextures GetQuadsWithTextures(
        IEnumerable<RenderQuads> parts, Dictionary<string, Common.IRef<ITextureWithMetadata>?>? textures)
    {
        List<RenderQuadsWithTextures> source = [];
        source.AddRange(parts.Select<RenderQuads, RenderQuadsWithTextures>(p =>
            GetQuadsWithTextures(p, textures)));

        return new MultipartRenderQuadsWithTextures(source.ToArray());
    }

    public static RenderQuadsWithTextures GetQuadsWithTextures(
        RenderQuads quads, Dictionary<string, Common.IRef<ITextureWithMetadata>?>? textures)
    {
        // Each path in the part's texture list maps to a Clone() of its reference. A null
        // dictionary, a missing key or a null entry gives a null slot. Position i still matches
        // quads.Textures[i], so RenderQuad.TextureIndex stays valid.
        return new RenderQuadsWithTextures(quads.Quads, quads.Textures
            .Select(t => textures is not null && textures.TryGetValue(t, out var r) ? r?.Clone() : null).ToArray());
    }

    public static MultipartRenderQuadsWithTextures GetQuadsWithTextures(
        BlockStateModel model, Viewpoint? backfaceCullingViewpoint = null)
    {
        return GetQuadsWithTextures(GetQuads(model.Parts, backfaceCullingViewpoint).Parts, model.Textures);
    }

    public static MultipartRenderQuads GetQuads(
        IReadOnlyList<ModelReference> parts, Viewpoint? backfaceCullingViewpoint = null)
    {
        // When no part has any elements, the result is an empty multipart instead of a list of
        // empty parts. Otherwise every part yields a RenderQuads, which may be empty.
        if (parts.Sum(x => x.Model.Elements?.Length * 6 ?? 0) == 0)
            return new MultipartRenderQuads([]);

        List<RenderQuads> source = [];
        source.AddRange(parts.Select<ModelReference, RenderQuads>(r =>
            GetQuads(r, backfaceCullingViewpoint)));
        return new MultipartRenderQuads(source.ToArray());
    }

    public static RenderQuads GetQuads(ModelReference modelReference, Viewpoint? backfaceCullingViewpoint = null)
    {
        // Six faces per element is the upper bound on both the quad count and the distinct texture
        // count.
        int cap = modelReference.Model.Elements == null ? 0 : modelReference.Model.Elements.Length * 6;
        if (cap == 0)
            return new RenderQuads([], []);

        ArrayBufferWriter<RenderQuad> quads = new(cap);
        ArrayPoolBufferWriter<string> textures = new(cap);

        foreach (ModelElement element in modelReference.Model.Elements!)
        {
            // Elements without a Faces object contribute no quads.
            if (element.Faces == null)
                continue;

            double x1 = element.From[0];
            double y1 = element.From[1];
            double z1 = element.From[2];
            double x2 = element.To[0];
            double y2 = element.To[1];
            double z2 = element.To[2];
            Span<Point3D> rotated =
            [
                new(x1, y1, z1),
                new(x2, y1, z1),
                new(x2, y2, z1),
                new(x1, y2, z1),
                new(x1, y1, z2),
                new(x2, y1, z2),
                new(x2, y2, z2),
                new(x1, y2, z2),
            ];

            // The element rotation runs only for a non-null, non-zero angle. The origin defaults
            // to (8,8,8), the block centre, and the axis defaults to Y.
            if (element.Rotation is { Angle: not (0 or null) })
            {
                Point3D origin = element.Rotation.Origin is not null
                    ? new Point3D(element.Rotation.Origin[0], element.Rotation.Origin[1], element.Rotation.Origin[2])
                    : new Point3D(8, 8, 8);
                Axis ax = element.Rotation.Axis ?? Axis.Y;
                Angle angle = Angle.FromDegrees(element.Rotation.Angle.Value);
                bool rescale = element.Rotation.Rescale ?? false;
                Vector3D d = ax switch
                {
                    Axis.X => new Vector3D(1, 0, 0),
                    Axis.Y => new Vector3D(0, 1, 0),
                    Axis.Z => new Vector3D(0, 0, 1),
                    _ => new Vector3D(0, 1, 0),
                };

                for (int i = 0; i < rotated.Length; i++)
                {
                    Vector3D v = rotated[i] - origin;

                    // Rescale stretches the two axes perpendicular to the rotation axis by
                    // 1/cos(angle) before rotating. For 22.5° that is about 1.082 and for 45°
                    // about 1.414.
                    if (rescale)
                    {
                        double rs = 1 / Math.Cos(angle.Radians);
                        if (ax == Axis.X)
                            v = new Vector3D(v.X, v.Y * rs, v.Z * rs);
                        else if (ax == Axis.Y)
                            v = new Vector3D(v.X * rs, v.Y, v.Z * rs);
                        else if (ax == Axis.Z)
                            v = new Vector3D(v.X * rs, v.Y * rs, v.Z);
                    }

                    rotated[i] = origin + v.Rotate(d, angle);
                }
            }

            // Reference rotations turn about the block centre in the order X, then Y, then Z,
            // after the element rotation. Each uses the negated angle, and reordering them would
            // change the result because rotations do not commute.
            if (modelReference.X is not null || modelReference.Y is not null || modelReference.Z is not null)
            {
                Point3D blockCenter = new(8, 8, 8);

                if (modelReference.X is not null && modelReference.X != 0)
                {
                    Angle rotationAngle = Angle.FromDegrees(modelReference.X.Value);
                    Vector3D rotationAxis = new(1, 0, 0);
                    for (int i = 0; i < rotated.Length; i++)
                        rotated[i] = blockCenter + (rotated[i] - blockCenter).Rotate(rotationAxis, -rotationAngle);
                }

                if (modelReference.Y is not null && modelReference.Y != 0)
                {
                    Angle rotationAngle = Angle.FromDegrees(modelReference.Y.Value);
                    Vector3D rotationAxis = new(0, 1, 0);
                    for (int i = 0; i < rotated.Length; i++)
                        rotated[i] = blockCenter + (rotated[i] - blockCenter).Rotate(rotationAxis, -rotationAngle);
                }

                if (modelReference.Z is not null && modelReference.Z != 0)
                {
                    Angle rotationAngle = Angle.FromDegrees(modelReference.Z.Value);
                    Vector3D rotationAxis = new(0, 0, 1);
                    for (int i = 0; i < rotated.Length; i++)
                        rotated[i] = blockCenter + (rotated[i] - blockCenter).Rotate(rotationAxis, -rotationAngle);
                }
            }

            (ModelFace? Face, int[] Corners, Action<Span<double>> FilledUv)[] faces =
            [
                (element.Faces.North, NorthCorners, s =>
                {
                    // The default North UV mirrors the element's x and y inside 16. For example, x
                    // 0..4 with y 0..16 gives u 12..16 and v 0..16.
                    s[0] = 16 - x2;
                    s[1] = 16 - y2;
                    s[2] = 16 - x1;
                    s[3] = 16 - y1;
                }),
                (element.Faces.South, SouthCorners, s =>
                {
                    s[0] = x1;
                    s[1] = 16 - y2;
                    s[2] = x2;
                    s[3] = 16 - y1;
                }),
                (element.Faces.West, WestCorners, s =>
                {
                    s[0] = z1;
                    s[1] = 16 - y2;
                    s[2] = z2;
                    s[3] = 16 - y1;
                }),
                (element.Faces.East, EastCorners, s =>
                {
                    s[0] = 16 - z2;
                    s[1] = 16 - y2;
                    s[2] = 16 - z1;
                    s[3] = 16 - y1;
                }),
                (element.Faces.Up, UpCorners, s =>
                {
                    // Up is the only face that takes its default UV straight from x and z, with no
                    // mirroring.
                    s[0] = x1;
                    s[1] = z1;
                    s[2] = x2;
                    s[3] = z2;
                }),
                (element.Faces.Down, DownCorners, s =>
                {
                    s[0] = x1;
                    s[1] = 16 - z2;
                    s[2] = x2;
                    s[3] = 16 - z1;
                }),
            ];

            // Faces are visited as North, South, West, East, Up, Down, and this fixes the order of
            // quads within an element.
            for (int fi = 0; fi < faces.Length; fi++)
            {
                (ModelFace? face, int[] corners, Action<Span<double>> standardUv) = faces[fi];
                if (face is null)
                    continue;

                // Corners are read after every rotation, so the normal and vertex positions
                // reflect the final orientation.
                Point3D p1 = rotated[corners[0]];
                Point3D p2 = rotated[corners[1]];
                Point3D p3 = rotated[corners[2]];
                Point3D p4 = rotated[corners[3]];

                Vector3D edge1 = p2 - p1;
                Vector3D edge2 = p3 - p2;
                // The normal is not normalised, and only the sign of its components is used.
                Vector3D faceNormal = edge1.CrossProduct(edge2);

                if (backfaceCullingViewpoint is not null)
                {
                    // A true result keeps the face and false skips it. For example, with Top only
                    // faces whose normal has positive Y survive. Viewpoints not listed throw.
                    bool cull = backfaceCullingViewpoint.Value switch
                    {
                        Viewpoint.Top => faceNormal.Y > 0,
                        Viewpoint.North => faceNormal.Z < 0,
                        Viewpoint.South => faceNormal.Z > 0,
                        Viewpoint.West => faceNormal.X < 0,
                        Viewpoint.East => faceNormal.X > 0,
                        _ => throw new ArgumentOutOfRangeException(nameof(backfaceCullingViewpoint), backfaceCullingViewpoint, null),
                    };
                    if (!cull)
                        continue;
                }

                Span<Point2D> points = new Point2D[4];

                // UVs come from uvlock first, then an explicit face.Uv, and otherwise the
                // bounds-derived default.
                if (modelReference.UvLock ?? false)
                {
                    // With uvlock, each UV is computed from the rotated vertex position along the
                    // direction of the final normal, so the texture follows world axes rather than
                    // turning with the model.
                    Direction dir = DirectionTools.GetDirectionFromNormal(faceNormal);
                    points[0] = GetStandardUvForVertex(dir, p1);
                    points[1] = GetStandardUvForVertex(dir, p2);
                    points[2] = GetStandardUvForVertex(dir, p3);
                    points[3] = GetStandardUvForVertex(dir, p4);
                }
                else if (face.Uv is not null)
                {
                    double[] uv = face.Uv;
                    // Vertices p1..p4 receive (u1,v1), (u1,v2), (u2,v2) and (u2,v1) in that order.
                    // The same pattern is used in the default branch below.
                    points[0] = new Point2D(uv[0], uv[1]);
                    points[1] = new Point2D(uv[0], uv[3]);
                    points[2] = new Point2D(uv[2], uv[3]);
                    points[3] = new Point2D(uv[2], uv[1]);
                }
                else
                {
                    Span<double> sv = stackalloc double[4];
                    standardUv(sv);
                    points[0] = new Point2D(sv[0], sv[1]);
                    points[1] = new Point2D(sv[0], sv[3]);
                    points[2] = new Point2D(sv[2], sv[3]);
                    points[3] = new Point2D(sv[2], sv[1]);
                }

                if (face.Rotation.GetValueOrDefault() != 0)
                {
                    // 90 gives one quarter turn, 180 two and 270 three, while 360 wraps to zero.
                    // With one turn, the UV of vertex 0 moves to vertex 1, and so on round the
                    // quad. The copy is taken first so the in-place shift does not overwrite
                    // values it still has to read.
                    int quarterTurns = (face.Rotation.GetValueOrDefault() / 90) % 4;

                    Span<Point2D> uvs = new Point2D[4];
                    points.CopyTo(uvs);
                    for (int v = 0; v < 4; v++)
                        points[(v + quarterTurns) % 4] = uvs[v];
                }

                // -1 marks a face with no tint.
                int tintIndex = face.TintIndex.GetValueOrDefault(-1);
                Vertex[] verts =
                [
                    new Vertex { WorldPos = p1, UV = points[0] },
                    new Vertex { WorldPos = p2, UV = points[1] },
                    new Vertex { WorldPos = p3, UV = points[2] },
                    new Vertex { WorldPos = p4, UV = points[3] },
                ];

                // A texture that cannot be resolved leaves TextureIndex null. Otherwise the path
                // is added only once, and later faces reuse its index.
                string? texture = ResolveTexturePath(face.Texture, modelReference.Model);
                int? index = texture is not null ? textures.WrittenSpan.IndexOf(texture) : null;
                if (texture is not null && index < 0)
                {
                    textures.Write(texture);
                    index = textures.WrittenCount - 1;
                }

                quads.Write(new RenderQuad
                {
                    Verts = verts,
                    TintIndex = tintIndex,
                    TextureIndex = index,
                    ShadeDirectionOverride = element.ShadeDirectionOverride,
                });
            }
        }

        // The written quads and paths are copied into arrays, and TextureIndex values index the
        // path array.
        return new RenderQuads(quads.WrittenMemory.ToArray(), textures.WrittenMemory.ToArray());
    }

    /// <summary>
    /// Per-vertex counterpart of the face lambdas, used for uvlock. A direction not listed maps to
    /// (0,0).
    /// </summary>
    private static Point2D GetStandardUvForVertex(Direction direction, Point3D p)
    {
        switch (direction)
        {
            case Direction.North: return new Point2D(16 - p.X, 16 - p.Y);
            case Direction.South: return new Point2D(p.X, 16 - p.Y);
            case Direction.West: return new Point2D(p.Z, 16 - p.Y);
            case Direction.East: return new Point2D(16 - p.Z, 16 - p.Y);
            case Direction.Up: return new Point2D(p.X, p.Z);
            case Direction.Down: return new Point2D(p.X, 16 - p.Z);
            default: return new Point2D(0, 0);
        }
    }

    /// <summary>
    /// A leading '#' names a texture variable in the model's Textures map and is followed
    /// recursively. For example, "#a" leads to "#b", which leads to a plain path. A missing
    /// variable returns null.
    /// </summary>
    private static string? ResolveTexturePath(string? t, Model model)
    {
        if (t == null) return null;
        if (!t.StartsWith("#")) return t;
        string key = t.Substring(1);
        if (model.Textures != null && model.Textures.TryGetValue(key, out string? resolved))
            return ResolveTexturePath(resolved, model);
        return null;
    }
}

/// <summary>
/// Quads for one model reference, where RenderQuad.TextureIndex points into Textures.
/// </summary>
public class RenderQuads(IReadOnlyList<RenderQuad> quads, IReadOnlyList<string> textures)
{
    public IReadOnlyList<RenderQuad> Quads { get; } = quads;
    public IReadOnlyList<string> Textures { get; } = textures;
}

/// <summary>
/// Same quads with texture references in place of paths, at the same positions. Dispose disposes
/// each non-null reference, including the clones made by GetQuadsWithTextures.
/// </summary>
public class RenderQuadsWithTextures(
    IReadOnlyList<RenderQuad> quads,
    IReadOnlyList<Common.IRef<ITextureWithMetadata>?>? textures) : IDisposable
{
    public IReadOnlyList<RenderQuad> Quads { get; } = quads;
    public IReadOnlyList<Common.IRef<ITextureWithMetadata>?>? Textures { get; } = textures;

    public void Dispose()
    {
        if (Textures is not null)
            foreach (Common.IRef<ITextureWithMetadata>? texture in Textures)
                texture?.Dispose();
    }
}
