/*
 * Tests the Avalonia map control's model and views. NewMap builds a model with zoom limits -4 to 4
 * and sets its viewport size and scale. The tests check the content viewport's size and
 * transforms, the tiles a layer asks for, the lines the grid view draws, and inertial scrolling.
 * The rendering and scrolling tests run on the headless session's dispatcher; Lines flattens a
 * rendered DrawingGroup into line geometries in view coordinates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Peltafen.AvaloniaControls.Map.InertialScroll;
using Peltafen.AvaloniaControls.Map.Model;
using Peltafen.AvaloniaControls.Map.View;
using Peltafen.Geometry;
using MapModel = Peltafen.AvaloniaControls.Map.Model.Map;

namespace Peltafen.Tests.Map;

public class MapTests
{
    /// <summary>
    /// One headless session shared by the whole assembly; tests that need controls or real timing
    /// dispatch their work onto it.
    /// </summary>
    private static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MapTests).Assembly);

    private static MapModel NewMap(Size viewSize, double dpiScale)
    {
        var map = new MapModel { MinZoomLevel = -4, MaxZoomLevel = 4 };
        map.SetViewportSize(viewSize, dpiScale);
        return map;
    }

    [Fact]
    public void ZoomAndPan_MoveContentViewport_AndItMapsBack()
    {
        var map = NewMap(new Size(800, 600), 1.5);
        // Locations at zoom levels below, at and above zero, including a large negative x.
        foreach (var (location, zoom) in new[] { (new Point(100, -40), -3), (new Point(-5000, 20), 0), (new Point(7.5, 3), 2) })
        {
            map.ContentLocation = new MapContentLocation(location, zoom);
            var vp = map.ContentViewport;
            Assert.Equal(location.X, vp.ContentRect.Center.X, 6);
            Assert.Equal(location.Y, vp.ContentRect.Center.Y, 6);
            // Content width is the pixel width divided by 2^zoom, e.g. zoom 2: 800 * 1.5 / 4 =
            // 300, zoom -3: 1200 * 8 = 9600.
            Assert.Equal(800 * 1.5 / Math.Pow(2, zoom), vp.ContentRect.Width, 6);
            var p = location + new Vector(12.25, -7.5);
            // A point mapped to view and back must return to itself to 9 digits, so the two
            // matrices have to be inverses.
            var back = p.Transform(vp.ContentToView).Transform(vp.ViewToContent);
            Assert.Equal(p.X, back.X, 9);
            Assert.Equal(p.Y, back.Y, 9);
        }
    }

    [Fact]
    public void TileLayer_AsksForTheVisibleTiles_OnlyWithinItsZoomLevels()
    {
        var map = NewMap(new Size(500, 300), 1);
        var asked = new List<TileKey>();
        // The tile factory records each key it is asked for; the layer is limited to zoom levels
        // -1 to 1.
        var layer = new TileLayer("t", 256, k => { asked.Add(k); return new Tile(k, 256); }) { MinZoomLevel = -1, MaxZoomLevel = 1 };
        map.Layers.Add(layer);
        // Drops any requests made when the layer was added, so only those caused by the next move
        // are counted.
        asked.Clear();

        map.ContentLocation = new MapContentLocation(new Point(300, 0), 1); // view pixels x 350..850, z -150..150
        // With 256-pixel tiles, x 350..850 covers columns 1 to 3 and z -150..150 rows -1 and 0,
        // six keys, each with 1, the zoom in use.
        var expected = from z in new[] { -1, 0 } from x in new[] { 1, 2, 3 } select new TileKey(x, z, 1);
        Assert.Equal(expected.ToHashSet(), asked.ToHashSet());
        // Six requests for six distinct keys also shows that no tile was asked for twice.
        Assert.Equal(6, asked.Count);

        asked.Clear();
        // Zoom 2 and -2 are both outside the layer's -1 to 1, so neither move asks for tiles and
        // none are visible afterwards.
        map.ContentLocation = new MapContentLocation(new Point(300, 0), 2);
        map.ContentLocation = new MapContentLocation(new Point(300, 0), -2);
        Assert.Empty(asked);
        Assert.Empty(layer.GetVisibleTiles(false));
    }

    [Fact]
    public void GridLayerView_DrawsLinesOnChunkAndRegionBorders()
    {
        Session.Dispatch(() =>
        {
            var metrics = WorldMetrics.Hytale; // 32 blocks a chunk, 1024 a region
            var map = NewMap(new Size(800, 600), 1);
            // Centred on 1024, a region border, so a region line falls inside the view.
            map.ContentLocation = new MapContentLocation(new Point(1024, 1024), 1);
            // The view sits in a host that implements IMapControl and carries the map's viewport.
            var host = new MapHost { MapViewport = map.MapViewport! };
            var view = new GridLayerView(map, new GridLayer("grid", metrics));
            host.Children.Add(view);
            // Measure and Arrange give the view its 800 by 600 bounds before it renders.
            view.Measure(new Size(800, 600));
            view.Arrange(new Rect(0, 0, 800, 600));

            var group = new DrawingGroup();
            using (var dc = group.Open())
                view.Render(dc);
            var lines = Lines(group, Matrix.Identity).ToList();

            // Vertical lines only; the start point is moved back by half a pixel before being
            // mapped to a content x.
            var vertical = lines.Where(l => l.Line.StartPoint.X == l.Line.EndPoint.X)
                .Select(l => (X: map.MapViewport!.ViewToContent.Transform(l.Line.StartPoint - new Vector(0.5, 0.5)).X, l.Pen))
                .ToList();
            Assert.NotEmpty(vertical);
            // Every vertical line lies on a multiple of 32 blocks, the chunk size.
            Assert.All(vertical, l => Assert.Equal(0, Math.Round(l.X) % metrics.BlocksPerChunk));
            Assert.Contains(vertical, l => Math.Abs(l.X - 1024) < 1e-6);
            var regionPen = vertical.Single(l => Math.Abs(l.X - 1024) < 1e-6).Pen;
            // A line on a multiple of 1024 has the same pen thickness as the line at 1024, and
            // every other line has a different one.
            Assert.All(vertical, l => Assert.Equal(Math.Round(l.X) % metrics.BlocksPerRegion == 0, l.Pen.Thickness == regionPen.Thickness));
        }, CancellationToken.None);
    }

    [Fact]
    public async Task InertialScroller_GlidesAfterRelease_AndComesToRest()
    {
        await Session.Dispatch(async () =>
        {
            var position = new Point(0, 0);
            // The scroller reads and writes the position only through these two delegates.
            using var scroller = new InertialScroller(() => position, p => position = p);
            // The pointer moves left from 1000 to 200 in four 200-pixel steps 16 ms apart, so the
            // scroller can measure a speed.
            scroller.MouseDown(new Point(1000, 100));
            for (var x = 800; x >= 200; x -= 200)
            {
                await Task.Delay(16);
                scroller.MouseMove(new Point(x, 100));
            }

            scroller.MouseUp(new Point(200, 100));
            var released = position;
            // An 800-pixel leftward drag leaves the position at +800, so the position moves
            // opposite to the pointer.
            Assert.Equal(800, released.X, 6);
            // Still panning after release, which means the glide has begun.
            Assert.True(scroller.IsPanning);

            // Polls for up to five seconds until the glide stops.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (scroller.IsPanning && DateTime.UtcNow < deadline)
                await Task.Delay(20);
            Assert.False(scroller.IsPanning);
            var rest = position;
            // After stopping it stays put for 100 ms, has moved more than 10 past the release
            // point, and has no y drift, since the drag was horizontal.
            await Task.Delay(100);
            Assert.Equal(rest, position);
            Assert.True(rest.X > released.X + 10);
            Assert.Equal(0, rest.Y, 6);
            return true;
        }, CancellationToken.None);
    }

    private static IEnumerable<(LineGeometry Line, IPen Pen)> Lines(DrawingGroup group, Matrix transform)
    {
        // Multiplying the group's own transform first and the inherited one second applies the
        // inner transform before the outer ones.
        var m = (group.Transform?.Value ?? Matrix.Identity) * transform;
        foreach (var d in group.Children)
        {
            // Nested groups are walked recursively; only geometry drawings holding a line and a
            // pen are yielded, with both ends transformed.
            if (d is DrawingGroup g)
                foreach (var l in Lines(g, m))
                    yield return l;
            else if (d is GeometryDrawing { Geometry: LineGeometry line, Pen: { } pen })
                yield return (new LineGeometry(line.StartPoint.Transform(m), line.EndPoint.Transform(m)), pen);
        }
    }

    /// <summary>
    /// A bare panel implementing IMapControl, enough to hold the viewport the grid view draws
    /// against.
    /// </summary>
    private sealed class MapHost : Panel, IMapControl
    {
        public MapViewport MapViewport { get; set; } = null!;
    }
}
