/*
 * Renames the selected elements, or freshly picked ones, in one batch: each new name is the
 * prefix, the old name with every Find replaced by Replace, and the suffix. The dialog previews
 * the names as they are typed. Changed names are set in one transaction; unchanged ones are
 * skipped, and a name Revit refuses is collected and summarised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TorsaNix.UI;

namespace TorsaNix.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdBatchRenamer : IExternalCommand
    {
        private const string Title = "Batch Renamer";

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            var targets = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).Where(e => e != null).ToList();
            if (targets.Count == 0)
            {
                try
                {
                    targets = uidoc.Selection.PickObjects(ObjectType.Element, "Select elements to rename.")
                        .Select(r => doc.GetElement(r)).Distinct().ToList();
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    return Result.Cancelled;
                }
            }
            if (targets.Count == 0) return Result.Cancelled;

            var dlg = new BatchRenamerDialog(targets.Select(e => e.Name).ToList());
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            var failed = new List<string>();
            int renamed = Rename(targets, dlg.Find, dlg.Replace, dlg.Prefix, dlg.Suffix, failed, out int unchanged);
            return CmdNumberGrids.ShowSummary(Title, "Renamed: " + renamed + "\nUnchanged: " + unchanged, failed);
        }

        /// <summary>Prefix + the old name with every find replaced (none when find is empty) + suffix.</summary>
        internal static string NewName(string oldName, string find, string replace, string prefix, string suffix) =>
            prefix + (string.IsNullOrEmpty(find) ? oldName : oldName.Replace(find, replace ?? string.Empty)) + suffix;

        internal static int Rename(IList<Element> targets, string find, string replace, string prefix, string suffix, List<string> failed, out int unchanged)
        {
            int renamed = 0;
            unchanged = 0;
            using (var t = new Transaction(targets[0].Document, "Batch Renamer"))
            {
                t.Start();
                foreach (var e in targets)
                {
                    string newName = NewName(e.Name, find, replace, prefix, suffix);
                    if (newName == e.Name)
                    {
                        unchanged++;
                        continue;
                    }
                    try
                    {
                        e.Name = newName;
                        renamed++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add($"{e.Id} ({e.Name} → {newName}): {ex.Message}");
                    }
                }
                t.Commit();
            }
            return renamed;
        }
    }
}
