/*
 * Lists views that appear on no sheet, grouped by view type, lets the user choose which to delete,
 * and deletes them in one transaction. A set of ids for everything placed on sheets is built
 * first, including schedules through their sheet instances. Views are then filtered against that
 * set, directly and through their dependants, and against browser, internal, sheet and template
 * types. The chosen ids come back from the dialog, and each deletion is either counted or
 * recorded as a failure without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.UI;

namespace TorsaNix.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdPurgeUnusedViews : IExternalCommand
    {
        private const bool SkipViewTemplates = true;

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            UIDocument uidoc = data.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // InvalidElementId is used when there is no active view, so no candidate is then
            // flagged as active.
            ElementId activeViewId = doc.ActiveView != null ? doc.ActiveView.Id : ElementId.InvalidElementId;

            var placedOrSheeted = new HashSet<ElementId>();

            // Every view placed on any sheet is marked as used; schedules are also marked below
            // through their sheet instances.
            foreach (var o in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            {
                var sheet = o as ViewSheet;
                foreach (var vid in sheet.GetAllPlacedViews())
                    placedOrSheeted.Add(vid);
            }

            var ssIds = new FilteredElementCollector(doc)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .Select(si => si.ScheduleId)
                .Where(id => id != ElementId.InvalidElementId);

            foreach (var sid in ssIds)
                placedOrSheeted.Add(sid);

            var candidates = new List<View>();
            foreach (var o in new FilteredElementCollector(doc).OfClass(typeof(View)))
            {
                var v = o as View;

                // Browser, internal and sheet views are never candidates, and neither are
                // templates or views marked as used above.
                if (v.ViewType == ViewType.ProjectBrowser) continue;
                if (v.ViewType == ViewType.SystemBrowser) continue;
                if (v.ViewType == ViewType.Internal) continue;
                if (v.ViewType == ViewType.DrawingSheet) continue;

                if (v.IsTemplate) continue;
                if (placedOrSheeted.Contains(v.Id)) continue;
                // Deleting a view deletes its dependent and callout views too, so a view whose
                // dependants include a view in use is kept as well.
                if (v.GetDependentElements(null).Any(placedOrSheeted.Contains)) continue;

                candidates.Add(v);
            }

            if (candidates.Count == 0)
            {
                TaskDialog.Show("TorsaNix - Purge Views", "No unused views found.");
                return Result.Succeeded;
            }

            // Candidates are grouped under readable names for the dialog, and each entry also
            // records whether it is the active view.
            var groups = new Dictionary<string, List<ViewInfo>>();
            foreach (var v in candidates)
            {
                string group = GetGroupName(v);
                if (!groups.TryGetValue(group, out var list))
                {
                    list = new List<ViewInfo>();
                    groups[group] = list;
                }

                list.Add(new ViewInfo
                {
                    Id = v.Id,
                    Name = v.Name,
                    Group = group,
                    IsActive = (v.Id == activeViewId)
                });
            }

            // The dialog returns the ids to delete; closing it without confirming cancels before
            // any change is made.
            var dlg = new ViewPurgeDialog(groups);
            var ok = dlg.ShowDialog();
            if (ok != true) return Result.Cancelled;

            var viewIds = dlg.SelectedIds.ToList();
            if (viewIds.Count == 0)
            {
                TaskDialog.Show("TorsaNix - Purge Views", "No views selected.");
                return Result.Succeeded;
            }

            int deleted = 0;
            var failed = new List<ElementId>();

            using (var t = new Transaction(doc, "Purge Selected Views"))
            {
                t.Start();

                foreach (var id in viewIds)
                {
                    try
                    {
                        // Delete returns every id it removed, dependants included. An empty result
                        // or an exception marks this view as failed, and the loop moves on.
                        var del = doc.Delete(id);
                        if (del != null && del.Count > 0)
                        {
                            deleted++;
                        }
                        else
                        {
                            failed.Add(id);
                        }
                    }
                    catch
                    {
                        failed.Add(id);
                    }
                }

                // The transaction commits even when some deletions failed, so every successful
                // deletion is kept.
                t.Commit();
            }

            if (failed.Count == 0)
            {
                TaskDialog.Show("TorsaNix - Purge Views", $"Deleted {deleted} view(s).");
            }
            else
            {
                var sb = new StringBuilder();
                sb.AppendLine("Deleted views: " + deleted);
                sb.AppendLine("Failed to delete: " + failed.Count);
                sb.AppendLine();
                sb.AppendLine("Note: Active view and some referenced views may not be deletable.");
                TaskDialog.Show("TorsaNix - Purge Views - Partial", sb.ToString());
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Maps common view types to readable group names; any other type falls back to its enum
        /// name.
        /// </summary>
        private static string GetGroupName(View v)
        {
            switch (v.ViewType)
            {
                case ViewType.FloorPlan: return "Floor Plans";
                case ViewType.CeilingPlan: return "Ceiling Plans";
                case ViewType.EngineeringPlan: return "Structure Plans";
                case ViewType.AreaPlan: return "Area Plans";
                case ViewType.Section: return "Sections";
                case ViewType.Elevation: return "Elevations";
                case ViewType.ThreeD: return "3D Views";
                case ViewType.Legend: return "Legends";
                case ViewType.DraftingView: return "Drafting Views";
                case ViewType.Detail: return "Detail Views";
                case ViewType.Walkthrough: return "Walkthroughs";
                case ViewType.Rendering: return "Renderings";
                case ViewType.Schedule: return "Schedules";
                case ViewType.Report: return "Reports";
                default: return v.ViewType.ToString();
            }
        }
    }
}
