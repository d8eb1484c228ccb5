using Peltafen.Common;
using Peltafen.Core.BlockModelRender;
using Peltafen.Project.GamePacks.Java;
using Peltafen.Project.GamePacks.Java.Model;

namespace Peltafen.Project.Render;

/// <summary>Builds a renderable model part from a Java block model and its parents, as the packs give them.</summary>
public static class RenderBlockModelBuilder
{
    public static RenderBlockModelPart GetRenderBlockModel(IReadOnlyList<IRef<JavaDataPack>> dataPacks, string modelName)
    {
        var textures = new Dictionary<string, string>();
        List<JavaDataPackBlockModelElement>? elements = null;
        bool? ambientOcclusion = null;

        // the model's own values win over its parents'
        var name = modelName;
        // Walks from the model up through its parents. At most 32 models are read, so a cyclic
        // parent chain still ends. A model that is not found stops the walk with whatever was
        // gathered so far.
        for (var depth = 0; name != null && depth < 32; depth++)
        {
            var model = JavaTextureAverageSetter.GetModel(dataPacks, name);
            if (model == null)
                break;
            // TryAdd keeps the first value seen, which is the child's. Values starting with '#'
            // are references and stay as they are. Other values go through WithDefaultNamespace
            // with "minecraft".
            foreach (var (key, value) in model.Textures ?? new Dictionary<string, string>())
                textures.TryAdd(key, value.StartsWith('#') ? value : NamespaceParser.WithDefaultNamespace(value, "minecraft"));
            // Elements come from the nearest model with a non-empty list, so an empty list does
            // not hide a parent's elements.
            elements ??= model.Elements is { Count: > 0 } ? model.Elements : null;
            ambientOcclusion ??= model.AmbientOcclusion;
            name = model.Parent;
        }

        var renderElements = elements?.Select(e => new RenderBlockModelElement
        {
            From = e.From,
            To = e.To,
            Rotation = e.Rotation is not { } r ? null! : new RenderBlockModelElementRotation
            {
                Origin = r.Origin,
                Angle = r.Angle,
                Rescale = r.Rescale,
                Axis = r.Axis?.ToLowerInvariant() switch { "x" => Axis.X, "y" => Axis.Y, "z" => Axis.Z, _ => null },
            },
            Faces = new RenderBlockModelElementFaces
            {
                North = ToFace(e.Faces?.North),
                South = ToFace(e.Faces?.South),
                West = ToFace(e.Faces?.West),
                East = ToFace(e.Faces?.East),
                Up = ToFace(e.Faces?.Up),
                Down = ToFace(e.Faces?.Down),
            },
        }).ToList();

        // Ambient occlusion defaults to true when no model in the chain sets it. The part counts
        // as a full cube only if some element spans 0 to 16 on all axes with all six faces
        // present. Having no elements gives false.
        return new RenderBlockModelPart
        {
            Textures = textures,
            Elements = renderElements,
            AmbientOcclusion = ambientOcclusion ?? true,
            IsFullCube = renderElements?.Any(e =>
                e.From.SequenceEqual([0.0, 0.0, 0.0]) && e.To.SequenceEqual([16.0, 16.0, 16.0])
                && e.Faces is { North: not null, South: not null, West: not null, East: not null, Up: not null, Down: not null }) ?? false,
        };
    }

    private static RenderBlockModelElementFace? ToFace(JavaBlockElementModelFace? face) => face is null
        ? null
        : new RenderBlockModelElementFace { Uv = face.Uv, Texture = face.Texture, TintIndex = face.TintIndex, Rotation = face.Rotation };
}
