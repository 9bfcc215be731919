/*
 * Renumbers rooms along a picked path. A dialog loop gathers the path (one curve element: a model
 * or detail line, arc or spline), the rooms, a prefix, a numeric or letter seed and a reverse flag,
 * and reopens after each pick. Rooms are ordered by where their location point projects onto the
 * path and numbered prefix + seed sequence as CmdNumberGrids numbers grids, in one transaction. A
 * failure on one room is collected and summarised instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TorsaNix.UI;

namespace TorsaNix.Commands
{
    internal class CurveElementFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is CurveElement;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    internal class RoomOnlyFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Room;
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    [Transaction(TransactionMode.Manual)]
    public class CmdAutoNumberRoomsBySpline : IExternalCommand
    {
        private const string Title = "Number Rooms (Spline)";

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uidoc = data.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            Curve path = null;
            var rooms = new List<Room>();
            string prefix = string.Empty;
            string seed = "1";
            bool reverse = false;

            // The dialog is rebuilt on each pass with the current path state, room count and last
            // values; Esc during a pick keeps what was picked before and the dialog reopens.
            while (true)
            {
                var dlg = new RoomsNumberDialog(path != null, rooms.Count, prefix, seed, reverse);
                bool? shown = dlg.ShowDialog();
                if (shown != true || dlg.Action == RoomsNumberDialogAction.Cancel) return Result.Cancelled;

                prefix = dlg.Prefix;
                seed = dlg.Seed;
                reverse = dlg.Reverse;

                try
                {
                    if (dlg.Action == RoomsNumberDialogAction.SelectSpline)
                    {
                        var r = uidoc.Selection.PickObject(ObjectType.Element, new CurveElementFilter(), "Select a spline or curve as the numbering path.");
                        path = ((CurveElement)doc.GetElement(r)).GeometryCurve;
                        continue;
                    }
                    if (dlg.Action == RoomsNumberDialogAction.SelectRooms)
                    {
                        var refs = uidoc.Selection.PickObjects(ObjectType.Element, new RoomOnlyFilter(), "Select rooms to renumber.");
                        rooms = refs.Select(r => doc.GetElement(r)).OfType<Room>().Distinct().ToList();
                        continue;
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    continue;
                }
                break;
            }

            if (path == null)
            {
                TaskDialog.Show(Title, "No spline or curve selected.");
                return Result.Cancelled;
            }
            if (rooms.Count == 0)
            {
                TaskDialog.Show(Title, "No rooms selected.");
                return Result.Cancelled;
            }

            var failed = new List<string>();
            int changed;
            try
            {
                changed = NumberRoomsAlongCurve(path, rooms, (prefix ?? string.Empty).Trim(), (seed ?? string.Empty).Trim(), reverse, failed);
            }
            catch (ArgumentException ex)
            {
                TaskDialog.Show(Title, $"Invalid seed: {ex.Message}");
                return Result.Cancelled;
            }

            return CmdNumberGrids.ShowSummary(Title, "Renumbered: " + changed, failed);
        }

        /// <summary>
        /// Orders the rooms by the parameter of their location point projected onto the path
        /// (descending when reverse) and sets their numbers in one transaction. A seed of digits
        /// counts as an integer, a leading zero fixing the width; any other seed must be letters,
        /// else ArgumentException is thrown before anything changes. Returns how many were renumbered.
        /// </summary>
        internal static int NumberRoomsAlongCurve(Curve path, IList<Room> rooms, string prefix, string seed, bool reverse, List<string> failed)
        {
            bool isNumeric = CmdNumberGrids.IsIntString(seed);
            int start = isNumeric ? int.Parse(seed) : CmdNumberGrids.LettersToInt(seed);
            int width = isNumeric && seed.StartsWith("0") ? seed.Length : 0;
            bool lower = !isNumeric && CmdNumberGrids.IsLowerCase(seed);

            var placed = new List<Room>();
            foreach (var room in rooms)
            {
                if (room.Location is LocationPoint) placed.Add(room);
                else failed.Add($"{room.Id}: the room is not placed.");
            }
            Func<Room, double> along = room => path.Project(((LocationPoint)room.Location).Point).Parameter;
            var ordered = reverse ? placed.OrderByDescending(along).ToList() : placed.OrderBy(along).ToList();

            int changed = 0;
            using (var t = new Transaction(rooms[0].Document, "Number Rooms by Spline"))
            {
                t.Start();
                for (int i = 0; i < ordered.Count; i++)
                {
                    int val = start + i;
                    string core;
                    if (isNumeric)
                        core = width > 0 ? val.ToString(new string('0', width)) : val.ToString();
                    else
                        core = lower ? CmdNumberGrids.IntToLetters(val).ToLowerInvariant() : CmdNumberGrids.IntToLetters(val).ToUpperInvariant();

                    try
                    {
                        ordered[i].Number = prefix + core;
                        changed++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add($"{ordered[i].Id}: {ex.Message}");
                    }
                }
                t.Commit();
            }
            return changed;
        }
    }
}
