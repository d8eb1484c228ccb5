/*
 * Maps a view angle in degrees to one of four viewpoints, each covering 90 degrees.
 */
namespace Peltafen.Core.BlockModelRender;

public class ViewpointHelper
{
    public static Viewpoint FromAngle(float viewAngle)
    {
        // The C# remainder keeps the sign of the dividend, so -30 stays -30, then becomes 330,
        // which is South.
        viewAngle %= 360;
        if (viewAngle < 0)
            viewAngle += 360;
        if (viewAngle >= 315 || viewAngle < 45)
            return Viewpoint.South;
        if (viewAngle >= 45 && viewAngle < 135)
            return Viewpoint.West;
        if (viewAngle >= 135 && viewAngle < 225)
            return Viewpoint.North;
        return Viewpoint.East;
    }
}
