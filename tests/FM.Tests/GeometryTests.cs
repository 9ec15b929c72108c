/*
 * Checks how the tiled drawing view converts between map units, canvas pixels and view points, and
 * how it clamps zoom and handles pan. Also covers hit tests on polygon and text-sign overlays, tap
 * selection on the building map, and element picking in the 3D view. Drawing builds the fixed view
 * most tests start from. ViewPoint turns a map point into the view point a tap would carry, so a
 * map-to-view-to-map round trip checks both directions at once. Each test builds its own view, so
 * no state passes between tests.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Rendering;
using Common.BimEngine;
using Common.BitmapFont;
using Common.Controls;
using FM.Common.Caching;
using Common.Overlay;
using FM.Service;
using TileEngine.TileProvider;
using Xamarin.Forms;
using Xunit;

namespace FM.Tests
{
    public class GeometryTests
    {
        /// <summary>
        /// Xamarin.Forms must be initialised before any view is built; xUnit creates a new instance
        /// per test, so this runs before each one.
        /// </summary>
        public GeometryTests()
        {
            // The stand-in device draws 2 pixels per view unit.
            Forms.Init(null, null);
        }

        /// <summary>Drawing 0..100 by 0..50 on a 1024x512 image in 256-pixel tiles, centred, in a 400x300 view.</summary>
        static TileMapView Drawing(double zoom)
        {
            // The 100 by 50 unit map extent is stretched over a 1024 by 512 image, so at full
            // image size one unit is 10.24 pixels on both axes.
            var provider = ZoomifyTileProvider.CreateFromProperties("file://tiles",
                XElement.Parse("<MapProperties MinX=\"0\" MinY=\"0\" MaxX=\"100\" MaxY=\"50\" />"),
                XElement.Parse("<IMAGE_PROPERTIES WIDTH=\"1024\" HEIGHT=\"512\" TILESIZE=\"256\" />"));
            var view = new TileMapView { TileProvider = provider, ZoomLevel = zoom, Center = new Double2(50, 25) };
            // Layout gives the view its 400 by 300 size; the conversions measure from its centre,
            // which Center puts at the middle of the drawing.
            view.Layout(new Rectangle(0, 0, 400, 300));
            return view;
        }

        /// <summary>
        /// Compares to six decimal places, since the conversions go through floating-point scaling.
        /// </summary>
        static void Near(Double2 expected, Double2 actual)
        {
            Assert.Equal(expected.X, actual.X, 6);
            Assert.Equal(expected.Y, actual.Y, 6);
        }

        /// <summary>
        /// Two triangles, (x0,y0)-(x1,y0)-(x1,y1) and (x0,y0)-(x1,y1)-(x0,y1), that together cover
        /// the axis-aligned rectangle.
        /// </summary>
        static List<Double2> Square(double x0, double y0, double x1, double y1) => new List<Double2>
        {
            new Double2(x0, y0), new Double2(x1, y0), new Double2(x1, y1),
            new Double2(x0, y0), new Double2(x1, y1), new Double2(x0, y1)
        };

        /// <summary>
        /// Converts map to canvas pixels, then divides by the render pixel scale to get view units.
        /// At zoom 2, map (60, 30) becomes canvas (502.4, 351.2) and view (251.2, 175.6), the same
        /// point DrawingCoordinatesFollowZoomAndPan feeds to PixelToMapSpace.
        /// </summary>
        static Point ViewPoint(TileMapView view, Double2 map)
        {
            var canvas = view.MapToCanvasSpace(map) / view.TileRenderPixelScale();
            return new Point(canvas.X, canvas.Y);
        }

        [Fact]
        public void DrawingCoordinatesFollowZoomAndPan()
        {
            var view = Drawing(2);

            // At zoom 2 the 100-unit side is 256 * 4 = 1024 pixels: 10.24 pixels a unit, from the middle (400, 300).
            Near(new Double2(502.4, 351.2), view.MapToCanvasSpace(new Double2(60, 30)));
            Near(new Double2(60, 30), view.PixelToMapSpace(new Point(251.2, 175.6)));

            // One more zoom level doubles the scale to 20.48 pixels a unit. The offset of (10, 5)
            // units from the centre becomes (204.8, 102.4) pixels, which is added to (400, 300).
            view.ZoomLevel = 3;
            Near(new Double2(604.8, 402.4), view.MapToCanvasSpace(new Double2(60, 30)));

            // Dragging 51.2 units (102.4 pixels, 5 map units at zoom 3) to the right shows what lay left.
            view.Pan(51.2, 0);
            // The centre moves left by 5 units, from 50 to 45; y stays 25 because the drag has no
            // vertical part.
            Near(new Double2(45, 25), view.Center);

            // The zoom stays within the tile pyramid: 2 levels of tiles, plus 2 past full size.
            view.ZoomLevel = 99;
            Assert.Equal(4, view.ZoomLevel);
            // Even negative infinity is clamped to the lowest level rather than carried into the
            // view.
            view.ZoomLevel = double.NegativeInfinity;
            Assert.Equal(0, view.ZoomLevel);
        }

        /// <summary>
        /// Runs at a whole and a fractional zoom, so the map-to-view-and-back round trip is checked
        /// between tile levels too.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(3.5)]
        public void TapFindsTheRoomUnderIt(double zoom)
        {
            var view = Drawing(zoom);
            // The left room is hidden, yet the assertions expect ContainsPoint to find it, so this
            // hit test does not depend on Visible.
            var left = new PolygonOverlayElement(view.TileProvider, Square(10, 10, 20, 20)) { Visible = false };
            var right = new PolygonOverlayElement(view.TileProvider, Square(30, 10, 40, 20));
            var scale = view.TileRenderPixelScale();

            var inLeft = view.PixelToMapSpace(ViewPoint(view, new Double2(18, 12)));
            Assert.True(left.ContainsPoint(inLeft, scale));
            Assert.False(right.ContainsPoint(inLeft, scale));

            // (25, 15) lies in the gap between x 20 and x 30, so neither square claims it.
            var between = view.PixelToMapSpace(ViewPoint(view, new Double2(25, 15)));
            Assert.False(left.ContainsPoint(between, scale));
            Assert.False(right.ContainsPoint(between, scale));

            // An edge belongs to its room.
            Assert.True(right.ContainsPoint(new Double2(30, 15), scale));
        }

        [Fact]
        public void SignIsHitOnItsLabelOnly()
        {
            var view = Drawing(2);
            // "Pump" is 4 glyphs of 7 by 14 units: 56 by 28 pixels, centred on its origin.
            var signs = new TextSignOverlayElement(view.TileProvider, new FontAtlas(7, 14)) { ViewSize = new Int2(400, 300) };
            signs.AddSign("Pump", new Double2(50, 25), 0xFF00FF00);
            view.AddOverlayElement(signs);

            // 2 map units are 20.48 pixels, within the half width of 28; 3 units (30.72) are not.
            Assert.True(signs.ContainsPoint(new Double2(52, 25), 2));
            Assert.False(signs.ContainsPoint(new Double2(53, 25), 2));
            // Two units up is 20.48 pixels, beyond the half height of 14 pixels, so the label's
            // height limits hits as well as its width.
            Assert.False(signs.ContainsPoint(new Double2(50, 27), 2));

            // With drawing disabled, the sign is not hit even at its own origin.
            signs.DrawingMode = TextDrawingMode.Disabled;
            Assert.False(signs.ContainsPoint(new Double2(50, 25), 2));
        }

        [Fact]
        public void MapTapSelectsTheBuildingUnderItUnlessClustered()
        {
            // Each entry is a small square of coordinates: the building's surrounds (55.681,
            // 12.571) and the lot's surrounds (55.691, 12.571), the two points tapped below.
            var building = new MapEntry { ID = 7, ObjectType = CalbedexFmObjectTypeEnum.Building, Coordinates = new List<Double2> { new Double2(55.680, 12.570), new Double2(55.680, 12.572), new Double2(55.682, 12.572), new Double2(55.682, 12.570) } };
            var lot = new MapEntry { ID = 3, ObjectType = CalbedexFmObjectTypeEnum.Lot, Coordinates = new List<Double2> { new Double2(55.690, 12.570), new Double2(55.690, 12.572), new Double2(55.692, 12.572), new Double2(55.692, 12.570) } };
            var map = new BuildingMap { ShouldZoomToBoundsForEntry = e => false };
            map.Layout(new Rectangle(0, 0, 400, 300));
            BuildingMapSelection selection = null;
            // Keeps only the latest selection; each event overwrites it.
            map.LocationSelected += (sender, e) => selection = e;
            map.Initialize(new List<MapEntry> { building, lot }, null, new Double2(55.685, 12.571));
            // Zoom is set after Initialize, which takes the entries and the starting centre.
            map.ZoomLevel = 15;

            map.RaiseTap(ViewPoint(map, new Double2(55.681, 12.571)));
            Assert.Same(building, selection.Entry);

            // With selection restricted to buildings, a tap inside the lot gives a selection with
            // no entry that still carries the tapped map position.
            map.RestrictSelectionToBuildings = true;
            map.RaiseTap(ViewPoint(map, new Double2(55.691, 12.571)));
            Assert.Null(selection.Entry);
            Near(new Double2(55.691, 12.571), selection.MapPosition.Value);

            // Zoomed out, the two markers merge: a tap zooms in instead of selecting.
            map.ZoomLevel = 5;
            // Cleared first, so any selection raised by the next tap would show.
            selection = null;
            Assert.True(map.IsClustered);
            // (200, 150) is the middle of the 400 by 300 view.
            map.RaiseTap(new Point(200, 150));
            Assert.Null(selection);
            // Instead of selecting, the tap raises the zoom by two levels, from 5 to 7.
            Assert.Equal(7, map.ZoomLevel);
        }

        [Fact]
        public void ModelTapPicksTheNearestShownElement()
        {
            // A 2 by 3 box spanning z from z - 1 to z, so element 1 occupies -5 to -4 and element
            // 2 occupies -10 to -9, before the render offset.
            SlimNode Box(int id, double z) => new SlimNode { ID = id, Min = new Double3(-1, 0, z - 1), Max = new Double3(1, 3, z) };
            var view = new ThreeDView(ready => { });
            view.Layout(new Rectangle(0, 0, 400, 300));
            view.SetScene(1, new Loader.LoadedModelData { RenderOffset = new Double3(100, 0, 100), Nodes = new List<SlimNode> { Box(1, -4), Box(2, -9) } });
            // Puts the camera on the render offset at height 1.5, within the boxes' 0 to 3 height
            // and inside their x range of -1 to 1, so both lie on its line of sight.
            view.SetPosition(new Double3(100, 1.5, 100));
            var selected = new List<int>();
            var taps = new List<Point?>();
            view.ElementSelected += (sender, id) => selected.Add(id);
            view.Tapped += (sender, point) => taps.Add(point);

            // Looking at element 2 through element 1 picks element 1, the nearer.
            view.PickElement(2);
            Assert.Equal(new[] { 1 }, selected);
            // The hit lies on element 1's face at z = -4, the face toward the camera, once the
            // render offset of 100 is taken off.
            Assert.Equal(-4, view.ClickPosition.Z - 100, 6);

            // Hiding element 1 lets the same pick pass through to element 2.
            new ElementFilter(view.engine).AddHidden(1);
            view.PickElement(2);
            Assert.Equal(new[] { 1, 2 }, selected);

            // The top left corner looks past the model.
            view.RaiseTap(new Point(0, 0));
            // A tap that hits nothing still raises Tapped, with a null point, but raises no
            // ElementSelected.
            Assert.Null(taps[taps.Count - 1]);
            Assert.Equal(2, selected.Count);
        }
    }
}
