/*
 * Dimensions picked grids to the faces of picked structural columns in the active view. A dialog
 * loop gathers the options and the picks, reopening after each pick. A grid running up the view is
 * dimensioned horizontally to the column's left and right faces, a grid running across it
 * vertically to the top (back) and bottom (front) faces, and the column's own width or height can
 * be added; all in one transaction, with a failure on one dimension collected and summarised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TorsaNix.UI;

namespace TorsaNix.Commands
{
    /// <summary>
    /// PickObjects uses this filter to offer only grids and family instances whose StructuralType
    /// is Column. AllowReference returns false, so no faces or edges can be picked, only whole
    /// elements.
    /// </summary>
    internal class ColumnOrGridFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Grid || (e is FamilyInstance fi && fi.StructuralType == StructuralType.Column);
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    [Transaction(TransactionMode.Manual)]
    public class DimGridsToColumnCommand : IExternalCommand
    {
        private const string Title = "Grid → Column Dims";
        /// <summary>
        /// Revit lengths are in feet and one foot is 304.8 mm. The millimetre offsets from the
        /// dialog are multiplied by this value.
        /// </summary>
        private const double MmToFeet = 1 / 304.8;

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            // These are the names of the linear dimension types, without duplicates and sorted,
            // for the dialog. CreateDimensions looks the chosen type up again by name.
            var typeNames = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .Where(t => t.StyleType == DimensionStyleType.Linear).Select(t => t.Name).Distinct().OrderBy(n => n).ToList();
            var options = new DimGridsToColumnOptions();
            var columns = new List<FamilyInstance>();
            var grids = new List<Grid>();
            // Each pass builds a new dialog from the current options and pick counts, so settings
            // and picks carry over when it reopens. Options are copied back after every close,
            // including a cancel.
            while (true)
            {
                var dlg = new DimGridsToColumnDialog(typeNames, options, columns.Count, grids.Count);
                dlg.ShowDialog();
                options = dlg.Options;
                if (dlg.ResultKind == DimGridsToColumnResultKind.SelectColumnsGrids)
                {
                    try
                    {
                        // Esc keeps the earlier picks and the dialog reopens.
                        var picked = uidoc.Selection.PickObjects(ObjectType.Element, new ColumnOrGridFilter(), "Select structural columns and grids.")
                            .Select(r => doc.GetElement(r)).Distinct().ToList();
                        // A new pick replaces the earlier lists instead of adding to them.
                        // Distinct drops repeated elements. The filter lets only grids and column
                        // instances through, so OfType splits them without leftovers.
                        columns = picked.OfType<FamilyInstance>().ToList();
                        grids = picked.OfType<Grid>().ToList();
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                    }
                    // The dialog reopens after a pick, and after an Esc, which leaves the earlier
                    // lists in place.
                    continue;
                }
                // Any result other than Ok or a pick request, such as closing the dialog, ends the
                // command as cancelled.
                if (dlg.ResultKind != DimGridsToColumnResultKind.Ok) return Result.Cancelled;
                break;
            }

            // This is checked after the loop, so pressing OK with no columns or no grids shows the
            // message instead of dimensioning.
            if (columns.Count == 0 || grids.Count == 0)
            {
                TaskDialog.Show(Title, "Please select at least one structural column and one grid.");
                return Result.Cancelled;
            }

            var failed = new List<string>();
            int created = CreateDimensions(doc.ActiveView, columns, grids, options, failed);

            return CmdNumberGrids.ShowSummary(Title, "Dimensions created: " + created, failed);
        }

        /// <summary>
        /// Makes the chosen dimensions in one transaction and returns how many were made. Positions
        /// are measured along the view's right (u) and up (v) directions from the column's box; the
        /// width and height dimensions are made once per column, when a grid of that kind is picked.
        /// </summary>
        internal static int CreateDimensions(View view, IList<FamilyInstance> columns, IList<Grid> grids, DimGridsToColumnOptions o, List<string> failed)
        {
            Document doc = view.Document;
            XYZ right = view.RightDirection, up = view.UpDirection;
            // The type is null when no linear type has the chosen name. Dim then uses the
            // NewDimension overload without a type.
            DimensionType type = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>()
                .FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear && t.Name == o.DimTypeName);

            // Only grids whose curve is a Line go on. Any other grid is reported once here, before
            // the transaction, not once per column.
            var straight = new List<(Grid Grid, Line Line)>();
            foreach (var g in grids)
            {
                if (g.Curve is Line line) straight.Add((g, line));
                else failed.Add($"{g.Id}: the grid is not straight.");
            }

            int created = 0;
            using (var t = new Transaction(doc, "Grid → Column Dims"))
            {
                t.Start();
                foreach (var col in columns)
                {
                    // The box corners are projected on the view's right and up directions and
                    // sorted, because a direction can point the negative way. Example: right =
                    // (-1, 0, 0) with Min.X = 2 and Max.X = 5 gives -2 and -5, so left = -5 and
                    // rightU = -2.
                    BoundingBoxXYZ box = col.get_BoundingBox(view);
                    double left = Math.Min(box.Min.DotProduct(right), box.Max.DotProduct(right));
                    double rightU = Math.Max(box.Min.DotProduct(right), box.Max.DotProduct(right));
                    double bottom = Math.Min(box.Min.DotProduct(up), box.Max.DotProduct(up));
                    double top = Math.Max(box.Min.DotProduct(up), box.Max.DotProduct(up));
                    // This is the part of the box centre along the view direction. It is added to
                    // every dimension point, so points given in view u and v become 3D points at
                    // the column's depth.
                    XYZ depth = view.ViewDirection * ((box.Min + box.Max) / 2).DotProduct(view.ViewDirection);

                    // The grid's reference, then the column's faces of those kinds; a face the family lacks fails only this dimension.
                    void Dim(Element grid, double u0, double v0, double u1, double v1, params FamilyInstanceReferenceType[] faces)
                    {
                        // Each dimension is tried on its own. A missing face or a refused
                        // dimension records a failure, and created is counted only on success.
                        try
                        {
                            var array = new ReferenceArray();
                            // grid is null for the column's own width or height. Then the array
                            // holds only the two faces.
                            if (grid != null) array.Append(new Reference(grid));
                            foreach (var kind in faces)
                                array.Append(col.GetReferences(kind).FirstOrDefault() ?? throw new InvalidOperationException($"the column has no {kind} reference."));
                            var line = Line.CreateBound(right * u0 + up * v0 + depth, right * u1 + up * v1 + depth);
                            if (type != null) doc.Create.NewDimension(view, line, array, type);
                            else doc.Create.NewDimension(view, line, array);
                            created++;
                        }
                        catch (Exception ex)
                        {
                            // The failure names the column id and, when there is one, the grid id.
                            failed.Add($"{col.Id}" + (grid == null ? "" : $" / {grid.Id}") + $": {ex.Message}");
                        }
                    }

                    bool anyUp = false, anyAcross = false;
                    foreach (var (grid, line) in straight)
                    {
                        XYZ p = line.GetEndPoint(0);
                        // A grid whose direction leans at least as much along up as along right
                        // counts as running up the view; an exact 45° grid falls here. Example: a
                        // direction of (0.6, 0.8) in u and v is an up grid.
                        if (Math.Abs(line.Direction.DotProduct(up)) >= Math.Abs(line.Direction.DotProduct(right)))
                        {
                            anyUp = true;
                            // gu is the grid's position along right, taken from its first end
                            // point.
                            double gu = p.DotProduct(right);
                            // The dimension line sits above the top or below the bottom by the
                            // edge offset. Example: 500 mm gives 500 / 304.8 ≈ 1.64 ft.
                            double v = o.HorizontalAbove ? top + o.EdgesOffsetMm * MmToFeet : bottom - o.EdgesOffsetMm * MmToFeet;
                            // The line runs from the smaller of gu and left to the larger of gu
                            // and rightU, so it spans the grid and the column on either side.
                            // Example: gu = 10, left = 12 and rightU = 13 give a line from 10 to
                            // 13.
                            if (o.GridToLeft) Dim(grid, Math.Min(gu, left), v, Math.Max(gu, rightU), v, FamilyInstanceReferenceType.Left);
                            if (o.GridToRight) Dim(grid, Math.Min(gu, left), v, Math.Max(gu, rightU), v, FamilyInstanceReferenceType.Right);
                        }
                        else
                        {
                            anyAcross = true;
                            double gv = p.DotProduct(up);
                            // This mirrors the up case: the vertical line is offset to the right
                            // of rightU or to the left of left by VerEdgesOffsetMm.
                            double u = o.VerticalOnRight ? rightU + o.VerEdgesOffsetMm * MmToFeet : left - o.VerEdgesOffsetMm * MmToFeet;
                            // Back is used as the column's top face and Front as its bottom face.
                            if (o.VerGridToTop) Dim(grid, u, Math.Min(gv, bottom), u, Math.Max(gv, top), FamilyInstanceReferenceType.Back);
                            if (o.VerGridToBottom) Dim(grid, u, Math.Min(gv, bottom), u, Math.Max(gv, top), FamilyInstanceReferenceType.Front);
                        }
                    }

                    // The width dimension is made once per column, and only when at least one up
                    // grid was picked. It has its own offset, so it can sit at a different
                    // distance from the grid dimensions.
                    if (anyUp && o.ColumnWidth)
                    {
                        double v = o.HorizontalAbove ? top + o.WidthOffsetMm * MmToFeet : bottom - o.WidthOffsetMm * MmToFeet;
                        Dim(null, left, v, rightU, v, FamilyInstanceReferenceType.Left, FamilyInstanceReferenceType.Right);
                    }
                    if (anyAcross && o.VerColumnHeight)
                    {
                        double u = o.VerticalOnRight ? rightU + o.VerHeightOffsetMm * MmToFeet : left - o.VerHeightOffsetMm * MmToFeet;
                        // The height dimension runs from the Front face to the Back face, along
                        // the line placed beside the column.
                        Dim(null, u, bottom, u, top, FamilyInstanceReferenceType.Front, FamilyInstanceReferenceType.Back);
                    }
                }
                // The transaction is committed even if some dimensions failed, so the ones made
                // are kept.
                t.Commit();
            }
            return created;
        }
    }
}
