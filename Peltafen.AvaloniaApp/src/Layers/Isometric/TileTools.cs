/*
 * Converts between block coordinates, viewport pixels and tile indices for the isometric map.
 * Every method projects the viewport anchor relative to a block origin and treats that projected
 * point as the viewport centre. The anchor is a Point whose X is block X and whose Y is block Z,
 * taken at height 0. Scale is 16 pixels per projected unit times the render scale, and projected Y
 * is negated because screen Y grows downward. Tile methods work in a pixel plane split into square
 * tiles of tilePixelSize, with the anchor optionally shifted by half a tile.
 */
using Avalonia;
using Peltafen.Core.Isometric;
using Peltafen.Geometry;

namespace Peltafen.AvaloniaApp.Layers.Isometric;

public static class TileTools
{
    /// <summary>
    /// Convert viewport coordinates in pixels to block coordinates at the specified vertical layer.
    /// </summary>
    public static (double blockX, double blockZ) ViewportPixelToBlock(
        Size viewportPixelSize,
        Point viewportAnchorBlockPos,
        double viewportPixelX,
        double viewportPixelY,
        double blockY,
        double originBlockX,
        double originBlockY,
        double originBlockZ,
        IsometricRenderParams renderParams)
    {
        var projection = renderParams.Projection;
        var blockPixelSize = 16.0 * renderParams.Scale;
        var localBlockX = viewportAnchorBlockPos.X - originBlockX;
        var localBlockZ = viewportAnchorBlockPos.Y - originBlockZ;

        var viewportCenterX = viewportPixelSize.Width / 2.0;
        var viewportCenterY = viewportPixelSize.Height / 2.0;

        // Offsets from the viewport centre, with Y flipped to point up like projected Y.
        var relViewportPixelX = viewportPixelX - viewportCenterX;
        var relViewportPixelY = -(viewportPixelY - viewportCenterY);

        var localBlockSizeX = projection.ProjectX(localBlockX, 0, localBlockZ);
        var localBlockSizeY = projection.ProjectY(localBlockX, 0, localBlockZ);
        // Adds the pixel offset, converted to projected units, to the anchor's projection.
        // Example: at scale 1, a pixel 100 right of centre lies 6.25 units right of the anchor.
        var targetBlockSizeX = localBlockSizeX + relViewportPixelX / blockPixelSize;
        var targetBlockSizeY = localBlockSizeY + relViewportPixelY / blockPixelSize;

        var localBlockY = blockY - originBlockY;
        // Unprojects on the horizontal plane at the requested height, so the same pixel gives
        // different blocks for different blockY.
        var (blockX, blockZ) = projection.UnprojectHorizontal(targetBlockSizeX, targetBlockSizeY, localBlockY);
        return (blockX + originBlockX, blockZ + originBlockZ);
    }

    /// <summary>
    /// Whole-pixel form of BlockToViewportPixelPrecise.
    /// </summary>
    public static (int viewportPixelX, int viewportPixelY) BlockToViewportPixel(
        Size viewportPixelSize,
        Point viewportAnchorBlockPos,
        double blockX,
        double blockY,
        double blockZ,
        double originBlockX,
        double originBlockY,
        double originBlockZ,
        IsometricRenderParams renderParams)
    {
        var (preciseX, preciseY) = BlockToViewportPixelPrecise(viewportPixelSize, viewportAnchorBlockPos, blockX, blockY, blockZ, originBlockX, originBlockY,
            originBlockZ, renderParams);
        // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
        return ((int)Math.Round(preciseX), (int)Math.Round(preciseY));

    }

    /// <summary>
    /// Inverse of ViewportPixelToBlock for a matching blockY. The block is projected with its own
    /// height and the anchor at height 0, and their difference in pixels is added to the viewport
    /// centre.
    /// </summary>
    public static (double viewportPixelX, double viewportPixelY) BlockToViewportPixelPrecise(
        Size viewportPixelSize,
        Point viewportAnchorBlockPos,
        double blockX,
        double blockY,
        double blockZ,
        double originBlockX,
        double originBlockY,
        double originBlockZ,
        IsometricRenderParams renderParams)
    {
        var projection = renderParams.Projection;
        var blockPixelSize = 16.0 * renderParams.Scale;
        var viewportLocalBlockX = viewportAnchorBlockPos.X - originBlockX;
        var viewportLocalBlockZ = viewportAnchorBlockPos.Y - originBlockZ;
        var localBlockX = blockX - originBlockX;
        var localBlockY = blockY - originBlockY;
        var localBlockZ = blockZ - originBlockZ;

        var viewportPixelUpperLeftX = projection.ProjectX(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize;
        var viewportPixelUpperLeftY = -projection.ProjectY(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize;

        var pixelX = projection.ProjectX(localBlockX, localBlockY, localBlockZ) * blockPixelSize;
        var pixelY = -projection.ProjectY(localBlockX, localBlockY, localBlockZ) * blockPixelSize;

        var viewportCenterX = viewportPixelSize.Width / 2.0;
        var viewportCenterY = viewportPixelSize.Height / 2.0;

        var viewportPixelX = viewportCenterX + (pixelX - viewportPixelUpperLeftX);
        var viewportPixelY = viewportCenterY + (pixelY - viewportPixelUpperLeftY);

        return (viewportPixelX, viewportPixelY);
    }

    /// <summary>
    /// Finds the tile a viewport pixel falls in and its offset inside that tile; the offset is
    /// always in 0..tilePixelSize-1.
    /// </summary>
    public static (int tileX, int tileY, int pixelX, int pixelY) GetViewportTile(
        Size viewportPixelSize,
        Point viewportAnchorBlockPos,
        bool anchorIsCenter,
        double viewportPixelX,
        double viewportPixelY,
        int tilePixelSize,
        double originBlockX,
        double originBlockY,
        double originBlockZ,
        IsometricRenderParams renderParams)
    {
        var projection = renderParams.Projection;
        var blockPixelSize = 16.0 * renderParams.Scale;
        var viewportLocalBlockX = viewportAnchorBlockPos.X - originBlockX;
        var viewportLocalBlockZ = viewportAnchorBlockPos.Y - originBlockZ;

        // Position of current view relative to origin
        var anchorHalfOffset = anchorIsCenter ? tilePixelSize / 2.0 : 0;
        var viewportOriginRelX = projection.ProjectX(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize + anchorHalfOffset;
        var viewportOriginRelY = -projection.ProjectY(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize + anchorHalfOffset;

        var viewportCenterX = viewportPixelSize.Width / 2.0;
        var viewportCenterY = viewportPixelSize.Height / 2.0;

        // Tile-plane position of the requested pixel: the view's tile-plane origin plus the
        // pixel's offset from the viewport centre.
        var rectPixelX = viewportOriginRelX + (viewportPixelX - viewportCenterX);
        var rectPixelY = viewportOriginRelY + (viewportPixelY - viewportCenterY);

        var (rectTileX, pixelX) = SplitTileCoordinate(rectPixelX, tilePixelSize);
        var (rectTileY, pixelY) = SplitTileCoordinate(rectPixelY, tilePixelSize);
        return (rectTileX, rectTileY, pixelX, pixelY);
    }

    /// <summary>
    /// Splits a tile-plane coordinate into a tile index and an in-tile pixel, flooring so that
    /// negative coordinates fall in negative tiles.
    /// </summary>
    private static (int tile, int coordinate) SplitTileCoordinate(double coordinate, int tilePixelSize)
    {
        // The checked conversions throw OverflowException instead of wrapping when a value does
        // not fit.
        var coordinateInt = checked((long)Math.Floor(coordinate));
        var tile = coordinateInt / tilePixelSize;
        // Integer / and % truncate toward zero, so negative values need correcting. Example with
        // size 256: -1 gives tile 0 and pixel -1, corrected to tile -1 and pixel 255.
        var pixel = coordinateInt % tilePixelSize;
        if (pixel < 0)
        {
            pixel += tilePixelSize;
            tile--;
        }

        return (checked((int)tile), (int)pixel);
    }


    /// <summary>
    /// Inverse of GetViewportTile: returns where a tile's square lands in viewport pixels, using
    /// the same half-tile anchor shift.
    /// </summary>
    public static Rect GetTileDestRect(
        Size viewportPixelSize, 
        Point viewportAnchorBlockPos, 
        bool anchorIsCenter,
        double tilePixelSize,
        int tileX, int tileY,
        double originBlockX,
        double originBlockY,
        double originBlockZ,
        IsometricRenderParams renderParams)
    {
        var projection = renderParams.Projection;
        var blockPixelSize = 16.0 * renderParams.Scale;
        var viewportLocalBlockX = viewportAnchorBlockPos.X - originBlockX;
        var viewportLocalBlockZ = viewportAnchorBlockPos.Y - originBlockZ;

        // Position of current view relative to origin
        var anchorHalfOffset = anchorIsCenter ? tilePixelSize / 2.0 : 0;
        var viewportOriginRelX = projection.ProjectX(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize + anchorHalfOffset;
        var viewportOriginRelY = -projection.ProjectY(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize + anchorHalfOffset;

        // Top left and bottom right

        var tilePixelUpperLeftX = tileX * tilePixelSize;
        var tilePixelUpperLeftY = tileY * tilePixelSize;
        // Lower-right corners use tileX + 1 in double arithmetic, so the rectangle spans
        // tilePixelSize pixels each way.
        var tilePixelLowerRightX = (tileX + 1d) * tilePixelSize;
        var tilePixelLowerRightY = (tileY + 1d) * tilePixelSize;

        var viewportCenterX = viewportPixelSize.Width / 2.0;
        var viewportCenterY = viewportPixelSize.Height / 2.0;

        var rectPixelUpperLeftX = viewportCenterX + (tilePixelUpperLeftX - viewportOriginRelX);
        var rectPixelUpperLeftY = viewportCenterY + (tilePixelUpperLeftY - viewportOriginRelY);
        var rectPixelLowerRightX = viewportCenterX + (tilePixelLowerRightX - viewportOriginRelX);
        var rectPixelLowerRightY = viewportCenterY + (tilePixelLowerRightY - viewportOriginRelY);

        return new Rect(new Point(rectPixelUpperLeftX, rectPixelUpperLeftY), new Point(rectPixelLowerRightX, rectPixelLowerRightY));
    }

    /// <summary>
    /// Range of tiles that overlap the viewport, as a rectangle of tile indices.
    /// </summary>
    public static IntRect GetVisibleTileRect(
        Size viewportPixelSize,
        Point viewportAnchorBlockPos,
        bool anchorIsCenter,
        int tilePixelSize,
        double originBlockX,
        double originBlockY,
        double originBlockZ,
        IsometricRenderParams renderParams)
    {
        var projection = renderParams.Projection;
        var blockPixelSize = 16.0 * renderParams.Scale;
        var viewportLocalBlockX = viewportAnchorBlockPos.X - originBlockX;
        var viewportLocalBlockZ = viewportAnchorBlockPos.Y - originBlockZ;

        // Position of current view relative to origin
        var anchorHalfOffset = anchorIsCenter ? tilePixelSize / 2.0 : 0;
        var viewportOriginRelX = projection.ProjectX(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize + anchorHalfOffset;
        var viewportOriginRelY = -projection.ProjectY(viewportLocalBlockX, 0, viewportLocalBlockZ) * blockPixelSize + anchorHalfOffset;

        var viewportCenterX = viewportPixelSize.Width / 2.0;
        var viewportCenterY = viewportPixelSize.Height / 2.0;

        // The viewport's upper-left corner in the tile plane; adding the viewport size gives the
        // lower-right corner.
        var rectPixelUpperLeftX = viewportOriginRelX - viewportCenterX;
        var rectPixelUpperLeftY = viewportOriginRelY - viewportCenterY;
        var rectPixelLowerRightX = rectPixelUpperLeftX + viewportPixelSize.Width;
        var rectPixelLowerRightY = rectPixelUpperLeftY + viewportPixelSize.Height;

        // Flooring keeps partly visible tiles at negative positions. Example: tile size 256,
        // upper-left -100 and width 800 give start -1 and lower-right 700, so end is 2 and the
        // rectangle is 4 tiles wide.
        var rectStartX = (int)Math.Floor(rectPixelUpperLeftX / tilePixelSize);
        var rectStartY = (int)Math.Floor(rectPixelUpperLeftY / tilePixelSize);
        var rectEndX = (int)Math.Floor((rectPixelLowerRightX - double.Epsilon) / tilePixelSize);
        var rectEndY = (int)Math.Floor((rectPixelLowerRightY - double.Epsilon) / tilePixelSize);

        // End indices are inclusive, hence the +1.
        return new IntRect(rectStartX, rectStartY, rectEndX - rectStartX + 1, rectEndY - rectStartY + 1);
    }
}
