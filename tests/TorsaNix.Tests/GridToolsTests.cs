/*
 * Tests grid bubble switching in the active view and the dimensioning of grids to a structural
 * column's faces. The dimension helper builds one column and two grids and runs CreateDimensions
 * with every option on. It turns each dimension into a short text of its references and end
 * points, so the two placement cases can be compared as plain lists.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using TorsaNix.Commands;
using TorsaNix.UI;
using Xunit;
using static TorsaNix.Tests.RevitTestModel;

namespace TorsaNix.Tests
{
    public class GridToolsTests
    {
        private readonly Document _doc = new Document();

        [Fact]
        public void Toggle_flips_each_end_and_show_changes_only_grids_not_yet_shown()
        {
            View view = _doc.ActiveView;
            var g1 = AddGrid(_doc, 0, 0, 0, 30);
            var g2 = AddGrid(_doc, 10, 0, 10, 30);
            // g2 starts with its End0 bubble shown, so the two grids differ before the first
            // toggle.
            Add(_doc, () => { g2.ShowBubbleInView(DatumEnds.End0, view); return g2; });
            var failed = new List<string>();

            // Toggle flips each end on its own: g1 ends up showing both ends, and g2 swaps End0
            // for End1. Both grids count as changed.
            Assert.Equal(2, CmdAutoGridBubbles.SetBubbles(view, new[] { g1, g2 }, GridBubbleAction.Toggle, failed));
            Assert.True(g1.IsBubbleVisibleInView(DatumEnds.End0, view) && g1.IsBubbleVisibleInView(DatumEnds.End1, view));
            Assert.False(g2.IsBubbleVisibleInView(DatumEnds.End0, view));
            Assert.True(g2.IsBubbleVisibleInView(DatumEnds.End1, view));

            // Show changes only g2, as g1 already shows both ends; Hide then changes both.
            Assert.Equal(1, CmdAutoGridBubbles.SetBubbles(view, new[] { g1, g2 }, GridBubbleAction.Show, failed));
            Assert.Equal(2, CmdAutoGridBubbles.SetBubbles(view, new[] { g1, g2 }, GridBubbleAction.Hide, failed));
            Assert.False(g2.IsBubbleVisibleInView(DatumEnds.End1, view));
            Assert.Empty(failed);
        }

        /// <summary>Each dimension as "references @ start -> end" of its line.</summary>
        private string[] Dimension(bool aboveAndRight, string typeName)
        {
            // An angular type of the same name comes first: Revit refuses it for a linear dimension.
            Add(_doc, () => new DimensionType(_doc, "Arrow", DimensionStyleType.Angular));
            var linear = Add(_doc, () => new DimensionType(_doc, "Arrow", DimensionStyleType.Linear));
            var up = AddGrid(_doc, 0, -10, 0, 10);
            var across = AddGrid(_doc, -10, -5, 10, -5);
            var column = Add(_doc, () => new FamilyInstance(_doc, new XYZ(5, 0, 0), 2, 2, StructuralType.Column));
            // Offsets of 304.8 and 609.6 mm are 1 and 2 ft. The column spans x 4 to 6 and y -1 to
            // 1.
            var options = new DimGridsToColumnOptions
            {
                GridToLeft = true, GridToRight = true, ColumnWidth = true, EdgesOffsetMm = 304.8, WidthOffsetMm = 609.6, HorizontalAbove = aboveAndRight,
                VerGridToTop = true, VerGridToBottom = true, VerColumnHeight = true, VerEdgesOffsetMm = 304.8, VerHeightOffsetMm = 609.6, VerticalOnRight = aboveAndRight,
                DimTypeName = typeName
            };
            var failed = new List<string>();

            Assert.Equal(6, DimGridsToColumnCommand.CreateDimensions(_doc.ActiveView, new[] { column }, new[] { up, across }, options, failed));
            Assert.Empty(failed);
            var dims = new FilteredElementCollector(_doc).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
            Assert.All(dims, d => Assert.Same(typeName == null ? null : linear, d.DimensionType));
            string P(XYZ p) => $"({p.X:0.##},{p.Y:0.##})";
            // The column's id and its colon are cut from the face references, leaving LEFT, RIGHT,
            // FRONT or BACK.
            return dims.Select(d => string.Join(" ", d.References.Cast<Reference>().Select(r => r.ConvertToStableRepresentation(_doc)))
                .Replace(up.Id + "", "up").Replace(across.Id + "", "across").Replace(column.Id + ":", "")
                + " @ " + P(d.Curve.GetEndPoint(0)) + " -> " + P(d.Curve.GetEndPoint(1))).ToArray();
        }

        /// <summary>
        /// Above and right: the grid lines sit at y = 1 + 1 = 2 and x = 6 + 1 = 7. The width and
        /// height lines sit 2 ft out, at y = 3 and x = 8.
        /// </summary>
        [Fact]
        public void Dimensions_grids_to_column_faces_above_and_on_the_right_with_the_named_type()
        {
            Assert.Equal(new[]
            {
                "up LEFT @ (0,2) -> (6,2)",
                "up RIGHT @ (0,2) -> (6,2)",
                "across BACK @ (7,-5) -> (7,1)",
                "across FRONT @ (7,-5) -> (7,1)",
                "LEFT RIGHT @ (4,3) -> (6,3)",
                "FRONT BACK @ (8,-1) -> (8,1)"
            }, Dimension(true, "Arrow"));
        }

        /// <summary>
        /// Below and left mirror those about the column: y = -2 and -3, x = 4 - 1 = 3 and 4 - 2 =
        /// 2. With no name, each dimension is left with a null type.
        /// </summary>
        [Fact]
        public void Dimensions_below_and_on_the_left_with_the_default_type_when_the_name_is_missing()
        {
            Assert.Equal(new[]
            {
                "up LEFT @ (0,-2) -> (6,-2)",
                "up RIGHT @ (0,-2) -> (6,-2)",
                "across BACK @ (3,-5) -> (3,1)",
                "across FRONT @ (3,-5) -> (3,1)",
                "LEFT RIGHT @ (4,-3) -> (6,-3)",
                "FRONT BACK @ (2,-1) -> (2,1)"
            }, Dimension(false, null));
        }
    }
}
