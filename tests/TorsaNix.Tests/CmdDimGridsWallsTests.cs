/*
 * Runs the grid-and-wall dimension command on picks preset on the selection and checks what it
 * prints, its Result and the Dimension elements left behind. A good pick gives one dimension
 * through every picked element. Fewer than two picks, a pair that is not parallel or an empty pick
 * ends Cancelled and creates no dimension.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.Commands;
using Xunit;
using static TorsaNix.Tests.RevitTestModel;

namespace TorsaNix.Tests
{
    public class CmdDimGridsWallsTests
    {
        private readonly Document _doc = new Document();
        private readonly UIApplication _app;

        public CmdDimGridsWallsTests()
        {
            _app = new UIApplication(_doc);
        }

        private Dimension[] Dimensions() => new FilteredElementCollector(_doc).OfClass(typeof(Dimension)).Cast<Dimension>().ToArray();

        [Fact]
        public void Dimensions_picked_grids_then_walls_300_mm_past_their_average_upper_end()
        {
            var wall = Add(_doc, () => Wall.Create(_doc, Line.CreateBound(new XYZ(30, 0, 0), new XYZ(30, 20, 0)), ElementId.InvalidElementId, false));
            var g1 = AddGrid(_doc, 0, 0, 0, 30);
            var g2 = AddGrid(_doc, 10, 30, 10, 0);
            var g3 = AddGrid(_doc, 20, 0, 20, 30);
            _app.ActiveUIDocument.Selection.PresetPick(wall, g1, g2, g3);

            string printed = Run(new CmdDimGridsWalls(), _app, out Result result, out _);

            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Dimensions have been created.", printed);
            var dim = Assert.Single(Dimensions());
            // References come in order along the line, at x = 0, 10, 20, 30, not in pick order,
            // where the wall came first.
            Assert.Equal(new[] { g1.Id, g2.Id, g3.Id, wall.Id }, dim.References.Cast<Reference>().Select(r => r.ElementId));
            var line = (Line)dim.Curve;
            // The upper ends are y = 30 for each grid (g2 is drawn downwards, so its start counts)
            // and y = 20 for the wall: 110 / 4 = 27.5 ft, plus 300 mm, which is 0.984 ft.
            double expectedY = (30 + 30 + 30 + 20) / 4.0 + 300 / 304.8;
            Assert.Equal(expectedY, line.GetEndPoint(0).Y, 9);
            Assert.Equal(expectedY, line.GetEndPoint(1).Y, 9);
            Assert.Equal(0, line.Direction.Y, 9);
        }

        [Fact]
        public void A_single_pick_is_refused()
        {
            _app.ActiveUIDocument.Selection.PresetPick(AddGrid(_doc, 0, 0, 0, 30));

            string printed = Run(new CmdDimGridsWalls(), _app, out Result result, out _);

            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("Please select at least two elements (Grids and/or Walls).", printed);
            Assert.Empty(Dimensions());
        }

        [Fact]
        public void A_grid_that_is_not_parallel_is_refused()
        {
            // The second grid leans 1 ft over its 30 ft run, which is enough for it to be refused
            // as not parallel.
            _app.ActiveUIDocument.Selection.PresetPick(AddGrid(_doc, 0, 0, 0, 30), AddGrid(_doc, 10, 0, 11, 30));

            string printed = Run(new CmdDimGridsWalls(), _app, out Result result, out _);

            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("Please select parallel Grids/Walls.", printed);
            Assert.Empty(Dimensions());
        }

        [Fact]
        public void Esc_during_the_pick_cancels()
        {
            // Nothing is preset, so the pick ends as Esc does: the command prints nothing and
            // leaves the message null.
            AddGrid(_doc, 0, 0, 0, 30);

            string printed = Run(new CmdDimGridsWalls(), _app, out Result result, out string message);

            Assert.Equal(Result.Cancelled, result);
            Assert.Null(message);
            Assert.Empty(printed);
            Assert.Empty(Dimensions());
        }
    }
}
