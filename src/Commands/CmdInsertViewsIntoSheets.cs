/*
 * Places one chosen view on each sheet, at the centre of the sheet's title block. The dialog lists
 * every sheet with the views that can still be placed on it. One transaction; a failure on one
 * sheet is collected and summarised.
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
    /// <summary>
    /// Each sheet gets at most one view, chosen in the dialog from the views listed for that sheet.
    /// That view is placed at the centre of the sheet's title block.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdInsertViewsIntoSheets : IExternalCommand
    {
        private const string Title = "Insert Views into Sheets";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            // Every view that is not a template is a candidate. The dictionary below keeps, for
            // each sheet, only the views that Viewport.CanAddViewToSheet accepts on it, so a sheet
            // can be listed with an empty list.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
            var placeable = CmdDuplicateSheetsWithViews.AllSheets(doc).ToDictionary(
                s => s, s => (IList<View>)views.Where(v => Viewport.CanAddViewToSheet(doc, s.Id, v.Id)).ToList());

            var dlg = new InsertViewsDialog(placeable);
            if (dlg.ShowDialog() != true) return Result.Cancelled;
            // The dialog returns sheet ids mapped to view ids. Both are turned back into elements
            // so InsertViews works on ViewSheet and View objects.
            var choices = dlg.Choices.ToDictionary(c => (ViewSheet)doc.GetElement(c.Key), c => (View)doc.GetElement(c.Value));
            if (choices.Count == 0)
            {
                TaskDialog.Show(Title, "No view was chosen.");
                return Result.Cancelled;
            }

            var failed = new List<string>();
            int placed = InsertViews(doc, choices, failed);

            return CmdNumberGrids.ShowSummary(Title, "Views placed: " + placed, failed);
        }

        /// <summary>
        /// All placements share one transaction, and each sheet is tried on its own. A failure adds
        /// "number / view: message" and the loop goes on. The transaction is committed even when
        /// every sheet failed, and the count returned is only the views actually placed.
        /// </summary>
        internal static int InsertViews(Document doc, IDictionary<ViewSheet, View> choices, List<string> failed)
        {
            int placed = 0;
            using (var t = new Transaction(doc, "Insert Views into Sheets"))
            {
                t.Start();
                foreach (var kvp in choices)
                {
                    try
                    {
                        // A sheet without a title block throws here, so it lands in the catch as a
                        // failure instead of getting a view at some other point.
                        Element titleBlock = CmdDuplicateSheetsWithViews.TitleBlockOf(doc, kvp.Key)
                            ?? throw new InvalidOperationException("the sheet has no title block.");
                        BoundingBoxXYZ box = titleBlock.get_BoundingBox(kvp.Key);
                        // The centre is the midpoint of the box corners, in feet on the sheet.
                        // Example: Min (0, 0) and Max (2.76, 1.95) give (1.38, 0.975).
                        Viewport.Create(doc, kvp.Key.Id, kvp.Value.Id, (box.Min + box.Max) / 2);
                        placed++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add($"{kvp.Key.SheetNumber} / {kvp.Value.Name}: {ex.Message}");
                    }
                }
                t.Commit();
            }
            return placed;
        }
    }
}
