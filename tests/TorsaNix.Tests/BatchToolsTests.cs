/*
 * Tests two batch commands on a fresh Document. One is the renamer: its Rename returns how many
 * names changed, counts the unchanged ones and logs refused names in the shared failure list. The
 * other is the family placer, which lays instances at the cell centres of a grid spread over a
 * rectangle and skips points near a wall face.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using TorsaNix.Commands;
using Xunit;
using static TorsaNix.Tests.RevitTestModel;

namespace TorsaNix.Tests
{
    public class BatchToolsTests
    {
        private readonly Document _doc = new Document();
        private readonly List<string> _failed = new List<string>();

        private Element[] Named(params string[] names) =>
            names.Select(n => (Element)Add(_doc, () => { var g = Grid.Create(_doc, Line.CreateBound(XYZ.Zero, XYZ.BasisY)); g.Name = n; return g; })).ToArray();

        /// <summary>
        /// Find P1S, replace it with 1, then add P and S. P1S becomes P1S again and counts as
        /// unchanged, A-P1S-P1S becomes PA-1-1S with every match replaced, and B becomes PBS.
        /// </summary>
        [Fact]
        public void Renames_with_find_replace_prefix_and_suffix_skipping_unchanged_names()
        {
            var elements = Named("P1S", "A-P1S-P1S", "B");

            Assert.Equal(2, CmdBatchRenamer.Rename(elements, "P1S", "1", "P", "S", _failed, out int unchanged));

            Assert.Equal(1, unchanged);
            Assert.Equal(new[] { "P1S", "PA-1-1S", "PBS" }, elements.Select(e => e.Name));
            Assert.Empty(_failed);
        }

        /// <summary>
        /// Replacing B with nothing empties the first name, so that rename is refused and logged as
        /// id (old → new): reason, while AB becomes A.
        /// </summary>
        [Fact]
        public void An_empty_find_replaces_nothing_and_a_refused_name_is_reported()
        {
            Assert.Equal("pAbs", CmdBatchRenamer.NewName("Ab", "", "x", "p", "s"));
            var elements = Named("B", "AB");

            Assert.Equal(1, CmdBatchRenamer.Rename(elements, "B", "", "", "", _failed, out _));

            Assert.Equal(new[] { "B", "A" }, elements.Select(e => e.Name));
            Assert.StartsWith(elements[0].Id + " (B → ): ", Assert.Single(_failed));
        }

        [Fact]
        public void Places_a_centred_grid_of_instances_x_apart_skipping_points_near_a_wall_face()
        {
            var symbol = Add(_doc, () => new FamilySymbol(_doc, "Desk", "1600", BuiltInCategory.OST_Furniture));
            // Its faces lie at x = 4.3 and 4.9: the column at 3.5 is 1.2 from its centre line but 0.9 from a face.
            Add(_doc, () => { var w = Wall.Create(_doc, Line.CreateBound(new XYZ(4.6, 0, 0), new XYZ(4.6, 6, 0)), ElementId.InvalidElementId, false); w.Width = 0.6; return w; });

            // 11 ft across leaves 1 ft over after five columns 2 ft apart: half of it on each side.
            int placed = CmdBatchFamilyPlacement.Place(_doc.ActiveView, symbol, new XYZ(11, 6, 0), XYZ.Zero, 609.6, _failed, out int skipped);

            // Cells are 2 ft: x at 1.5, 3.5, 5.5, 7.5, 9.5 and y at 1, 3, 5, fifteen points in
            // all. The columns at 3.5 and 5.5 lie near the wall faces, so three rows of two are
            // skipped. The points are listed row by row from y = 1.
            Assert.Equal(9, placed);
            Assert.Equal(6, skipped);
            Assert.True(symbol.IsActive);
            var points = new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Select(f => ((LocationPoint)f.Location).Point).Select(p => $"{p.X:0.##},{p.Y:0.##}").ToArray();
            var expected = from y in new[] { 1, 3, 5 } from x in new[] { 1.5, 7.5, 9.5 } select $"{x},{y}";
            Assert.Equal(expected, points);
            Assert.Empty(_failed);
        }
    }
}
