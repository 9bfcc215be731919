/*
 * Duplicates the checked sheets with their placed views. Each new sheet gets the same title block
 * type, the old number plus the suffix and the old name; each view placed on the old sheet is
 * duplicated with the chosen option, renamed with the suffix and placed at the same point. Legends
 * and schedules, which may stand on many sheets, are placed again instead. One transaction; a
 * failure on one sheet or view is collected and summarised.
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
    public class CmdDuplicateSheetsWithViews : IExternalCommand
    {
        private const string Title = "Duplicate Sheets With Views";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            var dlg = new DuplicateSheetsDialog(AllSheets(doc), uidoc.Selection.GetElementIds());
            if (dlg.ShowDialog() != true) return Result.Cancelled;
            var sheets = dlg.SheetIds.Select(id => (ViewSheet)doc.GetElement(id)).ToList();
            if (sheets.Count == 0)
            {
                TaskDialog.Show(Title, "No sheets were checked.");
                return Result.Cancelled;
            }

            var failed = new List<string>();
            int created = DuplicateSheets(doc, sheets, dlg.Option, dlg.Suffix, failed);

            return CmdNumberGrids.ShowSummary(Title, "Sheets duplicated: " + created, failed);
        }

        /// <summary>The document's sheets, for the sheet tools' dialogs.</summary>
        internal static IList<ViewSheet> AllSheets(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsTemplate).ToList();

        /// <summary>The title block instance on the sheet, or null.</summary>
        internal static Element TitleBlockOf(Document doc, ViewSheet sheet) =>
            new FilteredElementCollector(doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstOrDefault();

        internal static int DuplicateSheets(Document doc, IList<ViewSheet> sheets, ViewDuplicateOption option, string suffix, List<string> failed)
        {
            int created = 0;
            using (var t = new Transaction(doc, "Duplicate Sheets With Views"))
            {
                t.Start();
                foreach (var sheet in sheets)
                {
                    ViewSheet copy = null;
                    try
                    {
                        copy = ViewSheet.Create(doc, TitleBlockOf(doc, sheet)?.GetTypeId() ?? ElementId.InvalidElementId);
                        copy.SheetNumber = sheet.SheetNumber + suffix;
                        copy.Name = sheet.Name;
                        created++;
                    }
                    catch (Exception ex)
                    {
                        // A sheet whose number was refused is removed again.
                        if (copy != null) doc.Delete(copy.Id);
                        failed.Add($"{sheet.SheetNumber}: {ex.Message}");
                        continue;
                    }

                    foreach (var vpId in sheet.GetAllViewports())
                    {
                        var vp = (Viewport)doc.GetElement(vpId);
                        var view = (View)doc.GetElement(vp.ViewId);
                        try
                        {
                            ElementId placeId = view.Id;
                            if (view.ViewType != ViewType.Legend)
                            {
                                placeId = view.Duplicate(option);
                                doc.GetElement(placeId).Name = view.Name + suffix;
                            }
                            Viewport.Create(doc, copy.Id, placeId, vp.GetBoxCenter());
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{sheet.SheetNumber} / {view.Name}: {ex.Message}");
                        }
                    }

                    // Taken into a list first: Revit's collector stops when the loop changes the element table.
                    foreach (var si in new FilteredElementCollector(doc, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().ToList())
                    {
                        if (si.IsTitleblockRevisionSchedule) continue;
                        try
                        {
                            ScheduleSheetInstance.Create(doc, copy.Id, si.ScheduleId, si.Point);
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"{sheet.SheetNumber} / {doc.GetElement(si.ScheduleId)?.Name}: {ex.Message}");
                        }
                    }
                }
                t.Commit();
            }
            return created;
        }
    }
}
