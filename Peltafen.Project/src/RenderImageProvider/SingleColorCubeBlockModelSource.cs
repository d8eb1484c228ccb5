/*
 * Supplies the same placeholder model for every block state: one full 16-unit cube with ambient
 * occlusion. Its six faces have no texture and all use tint index 0. The block state index is
 * never read, and the constructor and Dispose do nothing.
 */
using Peltafen.Core.AsyncProviders;
using Peltafen.Core.BlockModelRender;

namespace Peltafen.Project.RenderImageProvider;

public class SingleColorCubeBlockModelSource : AsyncFallbackProviderBase<IBlockModel[]>, IBlockModelSource
{
    public SingleColorCubeBlockModelSource()
    {
    }

    public void Dispose()
    {
    }

    protected override Task<IBlockModel[]?> GenerateEntry(int blockStateIndex)
    {
        // A new part is built on every call, and none is shared between results.
        var model = new RenderBlockModelPart
        {
            IsFullCube = true,
            AmbientOcclusion = true,
            Elements =
            [
                new RenderBlockModelElement
                {
                    From = [0, 0, 0],
                    To = [16, 16, 16],
                    Faces = new RenderBlockModelElementFaces
                    {
                        North = new RenderBlockModelElementFace { TintIndex = 0 },
                        South = new RenderBlockModelElementFace { TintIndex = 0 },
                        West = new RenderBlockModelElementFace { TintIndex = 0 },
                        East = new RenderBlockModelElementFace { TintIndex = 0 },
                        Up = new RenderBlockModelElementFace { TintIndex = 0 },
                        Down = new RenderBlockModelElementFace { TintIndex = 0 },
                    },
                },
            ],
        };

        // The result is one model with a single part, so every state gets a solid full cube.
        return Task.FromResult<IBlockModel[]?>([new RenderBlockModel { Parts = [model] }]);
    }
}
