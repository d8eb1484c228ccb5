/*
 * Provides a static opaque full cube model that every caller shares. It has one element from 0 to
 * 16 on each axis, and all six faces point at the texture variable "#all". The model maps "all" to
 * itself, and the state's Textures map "all" to a ref-counted plain white texture.
 */
using SixLabors.ImageSharp.PixelFormats;
using Peltafen.Common;

namespace Peltafen.Core.Isometric;

public static class BlockStateModels
{
    /// <summary>
    /// Built once in the static initializer. Calling Dispose on this shared instance disposes its
    /// white texture reference for every user.
    /// </summary>
    public static BlockStateModel OpaqueFullCube { get; } = new()
    {
        Parts =
        [
            new ModelReference
            {
                Model = new Model
                {
                    IsFullCube = true,
                    Textures = new Dictionary<string, string> { ["all"] = "all" },
                    Elements =
                    [
                        new ModelElement
                        {
                            // The element spans the whole 0..16 cube, which with IsFullCube marks
                            // a solid block.
                            From = [0, 0, 0],
                            To = [16, 16, 16],
                            Faces = new ModelFaces
                            {
                                North = new ModelFace { Texture = "#all" },
                                South = new ModelFace { Texture = "#all" },
                                West = new ModelFace { Texture = "#all" },
                                East = new ModelFace { Texture = "#all" },
                                Up = new ModelFace { Texture = "#all" },
                                Down = new ModelFace { Texture = "#all" }
                            }
                        }
                    ]
                }
            }
        ],
        Textures = new Dictionary<string, IRef<ITextureWithMetadata>?>
        {
            ["all"] =
                RefCountable.Create<ITextureWithMetadata>(
                    new TextureWithMetadata(new Rgb24(255, 255, 255)))
        }
    };
}
