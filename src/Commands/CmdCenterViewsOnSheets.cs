/*
 * Moves every viewport and schedule on the checked sheets so that its centre lands on the centre
 * of a reference viewport. One transaction; a failure on one viewport or schedule is collected and
 * summarised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.Commands;
using TorsaNix.UI;

namespace TorsaNix
{
    [Transaction(TransactionMode.Manual)]
    public class CmdCenterViewsOnSheets : IExternalCommand
    {
        private const string Title = "Center Views On Sheets";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // The dialog gets the document, every sheet and the current selection ids, and returns
            // the checked sheets and the reference viewport.
            var dlg = new CenterViewsDialog(doc, CmdDuplicateSheetsWithViews.AllSheets(doc), uidoc.Selection.GetElementIds());
            if (dlg.ShowDialog() != true) return Result.Cancelled;
            var sheets = dlg.SheetIds.Select(id => (ViewSheet)doc.GetElement(id)).ToList();
            if (sheets.Count == 0)
            {
                TaskDialog.Show(Title, "No sheets were checked.");
                return Result.Cancelled;
            }

            var failed = new List<string>();
            int moved = CenterViews(doc, (Viewport)doc.GetElement(dlg.ReferenceViewportId), sheets, failed);

            return CmdNumberGrids.ShowSummary(Title, "Viewports and schedules centered: " + moved, failed);
        }

        internal static int CenterViews(Document doc, Viewport reference, IList<ViewSheet> sheets, List<string> failed)
        {
            // The target is read once, before anything moves, so every viewport and schedule aims
            // at the same point. If the reference sits on a checked sheet, it is set to its own
            // centre and stays where it is.
            XYZ target = reference.GetBoxCenter();
            int moved = 0;
            using (var t = new Transaction(doc, "Center Views On Sheets"))
            {
                t.Start();
                foreach (var sheet in sheets)
                {
                    foreach (var vpId in sheet.GetAllViewports())
                    {
                        try
                        {
                            ((Viewport)doc.GetElement(vpId)).SetBoxCenter(target);
                            // SetBoxCenter places the viewport's centre on the target directly, so
                            // no offset needs to be worked out.
                            moved++;
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{sheet.SheetNumber} / {vpId}: {ex.Message}");
                        }
                    }
                    // Taken into a list first: Revit's collector stops when the loop changes the element table.
                    foreach (var si in new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().ToList())
                    {
                        // Revision schedules that belong to a title block are skipped; they count
                        // neither as moved nor as failed.
                        if (si.IsTitleblockRevisionSchedule) continue;
                        try
                        {
                            BoundingBoxXYZ box = si.get_BoundingBox(sheet);
                            // The schedule moves by the target minus the middle of its box on the
                            // sheet. For example, a box from (1,1) to (3,2) has its centre at
                            // (2,1.5), so a target of (5,4) moves it by (3,2.5).
                            ElementTransformUtils.MoveElement(doc, si.Id, target - (box.Min + box.Max) / 2);
                            moved++;
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{sheet.SheetNumber} / {si.Id}: {ex.Message}");
                        }
                    }
                }
                t.Commit();
            }
            // The count adds up the viewports and the schedules that were moved across all checked
            // sheets.
            return moved;
        }
    }
}
