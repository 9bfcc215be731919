/*
 * Tests the sheet commands on a document holding one A1 title block type. The commands duplicate
 * sheets with their views, insert views at the title block centre, centre viewports and schedules
 * on a reference viewport, and add a revision to sheets. Helpers make sheets, views and viewports
 * in setup transactions. PlacedOn lists a sheet's viewports as view name and box centre, sorted so
 * that the order of placement does not matter.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;
using static TorsaNix.Tests.RevitTestModel;

namespace TorsaNix.Tests
{
    public class SheetToolsTests
    {
        private readonly Document _doc = new Document();
        private readonly List<string> _failed = new List<string>();
        private readonly FamilySymbol _titleBlock;

        public SheetToolsTests()
        {
            _titleBlock = Add(_doc, () => new FamilySymbol(_doc, "A1 metric", "A1", BuiltInCategory.OST_TitleBlocks));
        }

        private ViewSheet Sheet(string number, bool withTitleBlock = true) => Add(_doc, () =>
        {
            var sheet = ViewSheet.Create(_doc, withTitleBlock ? _titleBlock.Id : ElementId.InvalidElementId);
            sheet.SheetNumber = number;
            sheet.Name = "Sheet " + number;
            return sheet;
        });

        private View View(string name, ViewType type = ViewType.FloorPlan) => Add(_doc, () => new View(_doc, name, type));

        private Viewport Place(ViewSheet sheet, View view, double x, double y) => Add(_doc, () => Viewport.Create(_doc, sheet.Id, view.Id, new XYZ(x, y, 0)));

        private string[] PlacedOn(ViewSheet sheet) => sheet.GetAllViewports().Select(id => (Viewport)_doc.GetElement(id))
            .Select(vp => $"{_doc.GetElement(vp.ViewId).Name} @ {vp.GetBoxCenter().X:0.###},{vp.GetBoxCenter().Y:0.###}").OrderBy(s => s).ToArray();

        [Fact]
        public void Duplicates_sheets_with_views_placing_legends_and_schedules_again()
        {
            var legend = View("Legend", ViewType.Legend);
            var schedule = Add(_doc, () => ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_Walls)));
            var s1 = Sheet("A101");
            var s2 = Sheet("A3"); // the number the first copy gets unless it looks for a free one
            Place(s1, View("Plan 1"), 1, 1);
            Place(s1, legend, 2, 0.5);
            Place(s2, View("Plan 2"), 1.2, 0.9);
            Place(s2, legend, 2, 0.5);
            Add(_doc, () => ScheduleSheetInstance.Create(_doc, s2.Id, schedule.Id, new XYZ(0.2, 1.8, 0)));

            // WithDetailing duplicates the plans under names with the suffix. The legend and the
            // schedule are not copied but placed again on each new sheet at their old points.
            Assert.Equal(2, CmdDuplicateSheetsWithViews.DuplicateSheets(_doc, new[] { s1, s2 }, ViewDuplicateOption.WithDetailing, "-C", _failed));

            Assert.Empty(_failed);
            var copies = CmdDuplicateSheetsWithViews.AllSheets(_doc).Where(s => s.SheetNumber.EndsWith("-C")).OrderBy(s => s.SheetNumber).ToList();
            // Each copy's number and its plan names get the suffix -C, while the sheet name stays
            // as it was.
            Assert.Equal(new[] { "A101-C Sheet A101", "A3-C Sheet A3" }, copies.Select(s => s.SheetNumber + " " + s.Name));
            Assert.All(copies, c => Assert.Equal(_titleBlock.Id, CmdDuplicateSheetsWithViews.TitleBlockOf(_doc, c).GetTypeId()));
            Assert.Equal(new[] { "Legend @ 2,0.5", "Plan 1-C @ 1,1" }, PlacedOn(copies[0]));
            Assert.Equal(new[] { "Legend @ 2,0.5", "Plan 2-C @ 1.2,0.9" }, PlacedOn(copies[1]));
            var placedSchedule = new FilteredElementCollector(_doc, copies[1].Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Single();
            Assert.Equal(schedule.Id, placedSchedule.ScheduleId);
            Assert.True(placedSchedule.Point.IsAlmostEqualTo(new XYZ(0.2, 1.8, 0)));
        }

        [Fact]
        public void A_sheet_whose_new_number_is_taken_is_reported_and_not_left_behind()
        {
            var s1 = Sheet("A101");
            // A101-C is already taken, and it is the number the copy of A101 would get.
            Sheet("A101-C");
            int sheetsBefore = CmdDuplicateSheetsWithViews.AllSheets(_doc).Count;

            Assert.Equal(0, CmdDuplicateSheetsWithViews.DuplicateSheets(_doc, new[] { s1 }, ViewDuplicateOption.Duplicate, "-C", _failed));

            Assert.StartsWith("A101: ", Assert.Single(_failed));
            // No extra sheet is left behind by the failed copy.
            Assert.Equal(sheetsBefore, CmdDuplicateSheetsWithViews.AllSheets(_doc).Count);
        }

        [Fact]
        public void Inserts_views_at_the_title_block_centre_and_reports_sheets_that_cannot_take_them()
        {
            var s1 = Sheet("A101");
            var s2 = Sheet("A102");
            var bare = Sheet("A103", withTitleBlock: false);
            var plan1 = View("Plan 1");
            var plan2 = View("Plan 2");
            var choices = new Dictionary<ViewSheet, View> { { s1, plan1 }, { s2, plan2 }, { bare, View("Plan 3") } };

            // Two of the three sheets take a view; the sheet without a title block is reported as
            // number / view: reason.
            Assert.Equal(2, CmdInsertViewsIntoSheets.InsertViews(_doc, choices, _failed));

            // An A1 sheet is 841 by 594 mm, which is 2.759 by 1.949 ft, so its centre is at 1.38,
            // 0.974.
            double cx = 841 / 304.8 / 2, cy = 594 / 304.8 / 2;
            Assert.Equal(new[] { $"Plan 1 @ {cx:0.###},{cy:0.###}" }, PlacedOn(s1));
            Assert.Equal(new[] { $"Plan 2 @ {cx:0.###},{cy:0.###}" }, PlacedOn(s2));
            Assert.Equal("A103 / Plan 3: the sheet has no title block.", Assert.Single(_failed));
        }

        [Fact]
        public void Centres_viewports_and_schedules_on_the_reference_viewport()
        {
            var s1 = Sheet("A101");
            var s2 = Sheet("A102");
            var reference = Place(s1, View("Plan 1"), 1, 1);
            Place(s2, View("Plan 2"), 2, 0.5);
            Place(s2, View("Plan 3"), 3, 2);
            var schedule = Add(_doc, () => ViewSchedule.CreateSchedule(_doc, new ElementId(BuiltInCategory.OST_Walls)));
            var instance = Add(_doc, () => ScheduleSheetInstance.Create(_doc, s2.Id, schedule.Id, new XYZ(0.2, 1.8, 0)));

            // The count is three, two viewports and one schedule, each moved so that its centre
            // matches the reference at 1, 1.
            Assert.Equal(3, CmdCenterViewsOnSheets.CenterViews(_doc, reference, new[] { s2 }, _failed));

            Assert.Equal(new[] { "Plan 2 @ 1,1", "Plan 3 @ 1,1" }, PlacedOn(s2));
            BoundingBoxXYZ box = instance.get_BoundingBox(s2);
            // The schedule's position is judged by the centre of its bounding box on the sheet.
            Assert.True(((box.Min + box.Max) / 2).IsAlmostEqualTo(new XYZ(1, 1, 0)));
            Assert.Empty(_failed);
        }

        [Fact]
        public void Adds_a_revision_beside_a_sheet_s_others_leaving_one_that_has_it()
        {
            var s1 = Sheet("A101");
            var s2 = Sheet("A102");
            var rev1 = Add(_doc, () => Revision.Create(_doc));
            var rev2 = Add(_doc, () => Revision.Create(_doc));
            Add(_doc, () => { s1.SetAdditionalRevisionIds(new[] { rev1.Id, rev2.Id }); s2.SetAdditionalRevisionIds(new[] { rev1.Id }); return s1; });

            // s1 already holds rev2, so only s2 is changed and alreadyHad is 1.
            Assert.Equal(1, CmdAddRevisionToSheets.AddRevision(_doc, rev2, new[] { s1, s2 }, _failed, out int alreadyHad));

            Assert.Equal(1, alreadyHad);
            Assert.Equal(new[] { rev1.Id, rev2.Id }, s1.GetAllRevisionIds());
            // The new revision follows the revisions already on the sheet.
            Assert.Equal(new[] { rev1.Id, rev2.Id }, s2.GetAllRevisionIds());
        }
    }
}
