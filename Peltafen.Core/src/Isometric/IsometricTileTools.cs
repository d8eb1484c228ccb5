/*
 * Maps a tile grid position to a world point: the tile's pixel offset is divided by 16 pixels per
 * block times the render scale, unprojected horizontally at height 0, then added to the origin,
 * while Y stays originBlockY.
 */
namespace Peltafen.Core.Isometric
{
    public static class IsometricTileTools
    {
        public static (double x, double y, double z) TileAnchorToWorld(int tileX, int tileY, int tilePixelSize, bool anchorIsCenter, double originBlockX, double originBlockY, double originBlockZ, IsometricRenderParams renderParams)
        {
            var projection = renderParams.Projection;

            double baseTilePixelSize = 16d * renderParams.Scale;
            double anchorCenterOffset = anchorIsCenter ? tilePixelSize / 2d : 0;
            double tileCenterOffset = anchorCenterOffset;

            // Example: tileX 3, tilePixelSize 128 and scale 2 give pixel X 384, and block X is 384
            // / 32 = 12.
            double tilePixelX = (tileX * (double)tilePixelSize) + anchorCenterOffset - tileCenterOffset;
            double tilePixelY = (tileY * (double)tilePixelSize) + anchorCenterOffset - tileCenterOffset;
            double tileBlockX = tilePixelX / baseTilePixelSize;
            double tileBlockZ = -tilePixelY / baseTilePixelSize;
            var (offsetX, offsetZ) = projection.UnprojectHorizontal(tileBlockX, tileBlockZ, 0);
            return (offsetX + originBlockX, originBlockY, offsetZ + originBlockZ);
        }
    }
}
