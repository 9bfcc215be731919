/*
 * Places a family type in a grid pattern inside a rectangle the user draws in the active view.
 * Points lie in rows and columns x apart, centred in the rectangle, so the outer ones lie at least
 * x/2 inside its edges, equally far on opposite sides; a point nearer than x/2 to a wall's face is
 * skipped. The type is activated if needed and one instance is placed at each point on the view's
 * level, in one transaction; a failure on one point is collected and summarised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TorsaNix.Commands;
using TorsaNix.UI;

namespace TorsaNix
{
    [Transaction(TransactionMode.Manual)]
    public class CmdBatchFamilyPlacement : IExternalCommand
    {
        private const string Title = "Batch Family Placement";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            if (view.GenLevel == null)
            {
                TaskDialog.Show(Title, "Open a plan view: the instances are placed on its level.");
                return Result.Cancelled;
            }
            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category != null && s.Category.CategoryType == CategoryType.Model).ToList();
            if (symbols.Count == 0)
            {
                TaskDialog.Show(Title, "No model family types are loaded.");
                return Result.Cancelled;
            }

            var dlg = new BatchFamilyPlacementDialog(symbols);
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            PickedBox box;
            try
            {
                box = uidoc.Selection.PickBox(PickBoxStyle.Directional, "Draw the rectangle to fill.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            var failed = new List<string>();
            int placed = Place(view, (FamilySymbol)doc.GetElement(dlg.SymbolId), box.Min, box.Max, dlg.SpacingMm, failed, out int skipped);
            return CmdNumberGrids.ShowSummary(Title, "Placed: " + placed + "\nSkipped near walls: " + skipped, failed);
        }

        internal static int Place(View view, FamilySymbol symbol, XYZ corner1, XYZ corner2, double spacingMm, List<string> failed, out int skipped)
        {
            Document doc = view.Document;
            double x = spacingMm / 304.8;
            double minX = Math.Min(corner1.X, corner2.X), maxX = Math.Max(corner1.X, corner2.X);
            double minY = Math.Min(corner1.Y, corner2.Y), maxY = Math.Max(corner1.Y, corner2.Y);
            var walls = new FilteredElementCollector(doc, view.Id).OfClass(typeof(Wall)).Cast<Wall>()
                .Select(w => (Curve: (w.Location as LocationCurve)?.Curve, HalfWidth: w.Width / 2)).Where(w => w.Curve != null).ToList();

            int placed = 0;
            skipped = 0;
            using (var t = new Transaction(doc, "Batch Family Placement"))
            {
                t.Start();
                if (!symbol.IsActive) symbol.Activate();
                // n points x apart, the outer ones at least x/2 inside the edges, fit where n <= width / x;
                // the tolerance keeps the last one when the width is an exact multiple of x. The
                // pattern is centred, so what is left over is shared equally by opposite sides.
                int columns = (int)Math.Floor((maxX - minX) / x + 1e-9), rows = (int)Math.Floor((maxY - minY) / x + 1e-9);
                double startX = (minX + maxX - (columns - 1) * x) / 2, startY = (minY + maxY - (rows - 1) * x) / 2;
                for (int row = 0; row < rows; row++)
                {
                    for (int column = 0; column < columns; column++)
                    {
                        double px = startX + column * x, py = startY + row * x;
                        var p = new XYZ(px, py, corner1.Z);
                        if (walls.Any(w => w.Curve.Project(new XYZ(px, py, w.Curve.GetEndPoint(0).Z)).Distance < x / 2 + w.HalfWidth))
                        {
                            skipped++;
                            continue;
                        }
                        try
                        {
                            doc.Create.NewFamilyInstance(p, symbol, view.GenLevel, StructuralType.NonStructural);
                            placed++;
                        }
                        catch (Exception ex)
                        {
                            failed.Add($"({px:0.##}, {py:0.##}): {ex.Message}");
                        }
                    }
                }
                t.Commit();
            }
            return placed;
        }
    }
}
