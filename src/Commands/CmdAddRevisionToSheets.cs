/*
 * Adds a chosen revision to the checked sheets' revisions; a sheet that already has it is left as
 * it is and counted. A document with no revision gets a message and no dialog. One transaction; a
 * failure on one sheet is collected and summarised.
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
    public class CmdAddRevisionToSheets : IExternalCommand
    {
        private const string Title = "Add Revision To Sheets";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // Every Revision element in the document is listed; with none the dialog would have
            // nothing to offer, so the user is told and the command cancels.
            var revisions = new FilteredElementCollector(doc).OfClass(typeof(Revision)).Cast<Revision>().ToList();
            if (revisions.Count == 0)
            {
                TaskDialog.Show(Title, "This document has no revisions. Create one in Sheet Issues/Revisions first.");
                return Result.Cancelled;
            }

            // The dialog gets the revisions, every sheet from
            // CmdDuplicateSheetsWithViews.AllSheets and the ids of the current selection.
            var dlg = new AddRevisionDialog(revisions, CmdDuplicateSheetsWithViews.AllSheets(doc), uidoc.Selection.GetElementIds());
            // ShowDialog returns a nullable bool, so both false and null cancel.
            if (dlg.ShowDialog() != true) return Result.Cancelled;
            var sheets = dlg.SheetIds.Select(id => (ViewSheet)doc.GetElement(id)).ToList();
            if (sheets.Count == 0)
            {
                TaskDialog.Show(Title, "No sheets were checked.");
                return Result.Cancelled;
            }

            var failed = new List<string>();
            // The revision id chosen in the dialog is resolved here, and failed collects one
            // message per sheet that throws.
            int added = AddRevision(doc, (Revision)doc.GetElement(dlg.RevisionId), sheets, failed, out int alreadyHad);

            return CmdNumberGrids.ShowSummary(Title, "Revision added to sheets: " + added + "\nSheets that already had it: " + alreadyHad, failed);
        }

        internal static int AddRevision(Document doc, Revision revision, IList<ViewSheet> sheets, List<string> failed, out int alreadyHad)
        {
            int added = 0;
            alreadyHad = 0;
            using (var t = new Transaction(doc, "Add Revision To Sheets"))
            {
                t.Start();
                foreach (var sheet in sheets)
                {
                    // GetAllRevisionIds also holds revisions shown through clouds, so a sheet that
                    // shows the revision in either way counts as already having it and is not
                    // touched.
                    if (sheet.GetAllRevisionIds().Contains(revision.Id))
                    {
                        alreadyHad++;
                        continue;
                    }
                    try
                    {
                        // The new id is appended to the sheet's existing additional list and the
                        // whole list is written back, so revisions added earlier stay on the
                        // sheet.
                        var ids = sheet.GetAdditionalRevisionIds();
                        ids.Add(revision.Id);
                        sheet.SetAdditionalRevisionIds(ids);
                        added++;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one sheet does not stop the loop. For example, with five
                        // sheets where one already has the revision and one throws, this returns
                        // 3, alreadyHad is 1 and failed holds one entry.
                        failed.Add($"{sheet.SheetNumber}: {ex.Message}");
                    }
                }
                // The commit keeps the changes on every sheet that succeeded, even when others
                // failed.
                t.Commit();
            }
            return added;
        }
    }
}
