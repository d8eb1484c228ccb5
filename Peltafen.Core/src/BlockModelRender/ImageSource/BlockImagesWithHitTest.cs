/*
 * Groups several block images so that disposing the group disposes every image in array order.
 */
namespace Peltafen.Core.BlockModelRender.ImageSource;

public class BlockImagesWithHitTest : IDisposable
{
    public required BlockImageWithHitTest[] BlockImages { get; init; }

    public void Dispose()
    {
        foreach (var blockImage in BlockImages)
        {
            blockImage.Dispose();
        }
    }
}
