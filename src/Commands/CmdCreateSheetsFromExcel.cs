/*
 * Opens CreateSheetsFromExcelDialog and, on OK, creates the sheets it reads from the workbook in
 * one transaction. A refusal from the dialog (no file, no title block, workbook open in Excel,
 * Excel missing) rolls the transaction back and is shown; otherwise a summary lists the created
 * count, the empty or invalid rows and the duplicate numbers and names that were skipped.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.UI;

namespace TorsaNix.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdCreateSheetsFromExcel : IExternalCommand
    {
        private const string Title = "Create Sheets from Excel";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;

            var dlg = new CreateSheetsFromExcelDialog(doc);
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            CreateSheetsResult result;
            using (var t = new Transaction(doc, Title))
            {
                t.Start();
                try
                {
                    result = dlg.CreateSheets(doc);
                }
                catch (System.InvalidOperationException ex)
                {
                    t.RollBack();
                    TaskDialog.Show(Title, ex.Message);
                    return Result.Cancelled;
                }
                t.Commit();
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Sheets created: " + result.CreatedCount);
            sb.AppendLine("Empty or invalid rows: " + result.EmptyOrInvalidRows);
            if (result.DuplicateNumbers.Count > 0)
                sb.AppendLine("Skipped duplicate numbers: " + string.Join(", ", result.DuplicateNumbers.OrderBy(s => s)));
            if (result.DuplicateNames.Count > 0)
                sb.AppendLine("Skipped duplicate names: " + string.Join(", ", result.DuplicateNames.OrderBy(s => s)));

            TaskDialog.Show(Title, sb.ToString());
            return Result.Succeeded;
        }
    }
}
