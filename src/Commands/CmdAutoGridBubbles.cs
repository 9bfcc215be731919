/*
 * Shows, hides or toggles the bubbles at both ends of grids in the active view. A dialog loop
 * gathers the action and an optional picked set, reopening after each pick. The grids are the
 * picked ones, else the grids in the current selection, else every grid in the active view; they
 * change in one transaction and a failure on one grid is collected and summarised.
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
    public class CmdAutoGridBubbles : IExternalCommand
    {
        private const string Title = "Auto Grid Bubbles";

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;
            View view = doc.ActiveView;

            var grids = new List<Grid>();
            GridBubbleAction action = GridBubbleAction.Toggle;
            while (true)
            {
                var dlg = new GridBubblesDialog(grids.Count, action);
                dlg.ShowDialog();
                action = dlg.Action;
                if (dlg.Result == GridBubblesDialogResult.Pick)
                {
                    try
                    {
                        // Esc keeps the earlier picks and the dialog reopens.
                        var refs = uidoc.Selection.PickObjects(ObjectType.Element, new GridOnlyFilter(), "Select grids.");
                        grids = refs.Select(r => doc.GetElement(r)).OfType<Grid>().Distinct().ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                    }
                    continue;
                }
                if (dlg.Result != GridBubblesDialogResult.Ok) return Result.Cancelled;
                break;
            }

            if (grids.Count == 0)
                grids = uidoc.Selection.GetElementIds().Select(id => doc.GetElement(id)).OfType<Grid>().Distinct().ToList();
            if (grids.Count == 0)
                grids = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Grid)).Cast<Grid>().ToList();
            if (grids.Count == 0)
            {
                TaskDialog.Show(Title, "No Grid elements found.");
                return Result.Cancelled;
            }

            var failed = new List<string>();
            int changed = SetBubbles(view, grids, action, failed);

            return CmdNumberGrids.ShowSummary(Title, "Grids changed: " + changed, failed);
        }

        /// <summary>
        /// Shows, hides or flips the bubble at each end of each grid in the view, in one
        /// transaction; returns how many grids had at least one end changed.
        /// </summary>
        internal static int SetBubbles(View view, IList<Grid> grids, GridBubbleAction action, List<string> failed)
        {
            int changed = 0;
            using (var t = new Transaction(view.Document, "Auto Grid Bubbles"))
            {
                t.Start();
                foreach (var g in grids)
                {
                    try
                    {
                        bool any = false;
                        foreach (DatumEnds end in new[] { DatumEnds.End0, DatumEnds.End1 })
                        {
                            bool visible = g.IsBubbleVisibleInView(end, view);
                            bool show = action == GridBubbleAction.Show || (action == GridBubbleAction.Toggle && !visible);
                            if (show == visible) continue;
                            if (show) g.ShowBubbleInView(end, view);
                            else g.HideBubbleInView(end, view);
                            any = true;
                        }
                        if (any) changed++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add($"{g.Id}: {ex.Message}");
                    }
                }
                t.Commit();
            }
            return changed;
        }
    }
}
