/*
 * Lets the user pick straight, parallel grids and walls, checks that they share one direction, and
 * places a single dimension across all of them in the active view. The picks are split into a grid
 * list and a wall list, and that order holds through the direction check, the endpoint search and
 * the reference array. The dimension line runs perpendicular to the elements, 300 mm beyond the
 * average of their upper endpoints, and is created in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace TorsaNix.Commands
{
    /// <summary>
    /// AllowReference always returns false, so only whole grid or wall elements can be picked.
    /// </summary>
    internal class GridOrWallSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Grid || e is Wall;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    [Transaction(TransactionMode.Manual)]
    public class CmdDimGridsWalls : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;
            View view = doc.ActiveView;

            try
            {
                // Pressing Esc here throws OperationCanceledException, which the catch below turns
                // into Cancelled.
                var refs = uiDoc.Selection.PickObjects(ObjectType.Element, new GridOrWallSelectionFilter(), "Select Grids and/or Walls to dimension.");

                var grids = new List<Grid>();
                var walls = new List<Wall>();

                foreach (var r in refs)
                {
                    Element el = doc.GetElement(r);
                    if (el is Grid g) grids.Add(g);
                    else if (el is Wall w) walls.Add(w);
                }

                // A dimension needs at least two references, so a single pick is refused before
                // any geometry is read.
                if (grids.Count + walls.Count < 2)
                {
                    ShowMsg("Please select at least two elements (Grids and/or Walls).");
                    return Result.Cancelled;
                }

                // Grids are read before walls, so refLine is the first grid if any grid was picked
                // and otherwise the first wall; its direction is therefore dirs[0].
                var dirs = new List<XYZ>();
                Line refLine = null;

                foreach (var g in grids)
                {
                    if (!(g.Curve is Line gl)) { ShowMsg("Only linear Grids are supported."); return Result.Cancelled; }
                    dirs.Add(gl.Direction.Normalize());
                    if (refLine == null) refLine = gl;
                }
                foreach (var w in walls)
                {
                    if (!(w.Location is LocationCurve lc) || !(lc.Curve is Line wl)) { ShowMsg("Only Walls with straight location lines are supported."); return Result.Cancelled; }
                    dirs.Add(wl.Direction.Normalize());
                    if (refLine == null) refLine = wl;
                }

                if (refLine == null) { ShowMsg("Could not determine a reference direction."); return Result.Cancelled; }

                var n0 = refLine.Direction.Normalize();
                // dirs[0] is refLine's own direction, so it is skipped. For unit vectors the
                // cross-product length is the sine of the angle between them, so lines more than
                // about 0.006 degrees apart fail, while lines pointing opposite ways give zero and
                // pass.
                foreach (var d in dirs.Skip(1))
                {
                    if (n0.CrossProduct(d).GetLength() > 1e-4)
                    {
                        ShowMsg("Please select parallel Grids/Walls.");
                        return Result.Cancelled;
                    }
                }

                var viewUp = view.UpDirection.Normalize();
                // Crossing the view direction with the element direction gives the in-view
                // direction across the elements; for example, a plan viewed along Z with grids
                // along Y gives a side vector along X.
                var viewSide = view.ViewDirection.CrossProduct(n0).Normalize();

                // For each element, the endpoint further along the view's up direction is kept; on
                // a tie the start point wins.
                List<XYZ> headPts = new List<XYZ>();
                foreach (var g in grids)
                {
                    var gl = g.Curve as Line;
                    var p0g = gl.GetEndPoint(0);
                    var p1g = gl.GetEndPoint(1);
                    var headpG = p0g.DotProduct(viewUp) >= p1g.DotProduct(viewUp) ? p0g : p1g;
                    headPts.Add(headpG);
                }
                foreach (var w in walls)
                {
                    var lc = w.Location as LocationCurve;
                    var wl = lc.Curve as Line;
                    var p0w = wl.GetEndPoint(0);
                    var p1w = wl.GetEndPoint(1);
                    var headpW = p0w.DotProduct(viewUp) >= p1w.DotProduct(viewUp) ? p0w : p1w;
                    headPts.Add(headpW);
                }

                // The average of those upper endpoints is the anchor the dimension line is placed
                // from.
                var centroid = new XYZ(headPts.Average(p => p.X), headPts.Average(p => p.Y), headPts.Average(p => p.Z));

                // The offset pushes the line just beyond the upper ends of the elements.
                double dyModel = MmToFeet(300);
                var p1 = centroid + viewUp * dyModel;

                // The line reaches 50 m (about 164 ft) each way from the anchor so that it crosses
                // every selected element.
                double lenModel = MmToFeet(50000);
                var dimLine = Line.CreateBound(p1 - viewSide * lenModel, p1 + viewSide * lenModel);

                var refArray = new ReferenceArray();
                foreach (var g in grids) refArray.Append(new Reference(g));
                foreach (var w in walls) refArray.Append(new Reference(w));

                if (refArray.Size < 2)
                {
                    ShowMsg("Not enough valid references to create a dimension.");
                    return Result.Cancelled;
                }

                // The command uses manual transaction mode, so the model change must be wrapped in
                // its own transaction.
                using (var t = new Transaction(doc, "BIMQ - Dimension Grids & Walls (Wall Centerline)"))
                {
                    t.Start();
                    doc.Create.NewDimension(view, dimLine, refArray);
                    t.Commit();
                }

                ShowMsg("Dimensions have been created.\nEnsure your Dimension Type has 'Wall Centerlines' enabled to measure from wall centers.");
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        private void ShowMsg(string text)
        {
            var td = new TaskDialog("BIMQ_DimGridsWalls");
            td.Title = "Dimensions";
            td.MainInstruction = text;
            td.CommonButtons = TaskDialogCommonButtons.Ok;
            td.Show();
        }

        /// <summary>
        /// Revit lengths are in feet, at 304.8 mm per foot, so 300 mm gives about 0.984 ft.
        /// </summary>
        private static double MmToFeet(double mm) => mm / 304.8;
    }
}
