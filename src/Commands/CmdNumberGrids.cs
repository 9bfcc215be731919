/*
 * Renumbers grids in geometric order, writing a prefix plus a sequence that counts on from a
 * numeric or letter seed. A dialog loop gathers the prefix, seed, direction and an optional picked
 * set, and reopens after each pick. Grids then come from that picked set, else from the current
 * selection, else from a fresh pick; they are sorted by curve midpoint and renamed in one
 * transaction. A failure on one grid is collected and summarised instead of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TorsaNix.UI;

namespace TorsaNix.Commands
{
    /// <summary>
    /// Lets PickObjects accept only grid elements, as whole-element picks.
    /// </summary>
    internal class GridOnlyFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            return e is Grid;
        }

        public bool AllowReference(Reference r, XYZ p)
        {
            return false;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CmdNumberGrids : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uiapp = data.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var doc = uidoc.Document;

            var selection = new List<ElementId>();
            string prefix = string.Empty;
            string seedInput = string.Empty;
            GridNumberDirection direction = GridNumberDirection.LeftToRight;

            // The dialog is rebuilt on each pass and given the current selection list; a pick
            // request keeps the loop running, so the dialog reappears with the new picks.
            while (true)
            {
                var dlg = new NumberGridDialog(selection);
                var showResult = dlg.ShowDialog();
                if (showResult != true) return Result.Cancelled;

                if (dlg.RequestPickGrids)
                {
                    try
                    {
                        // The list is cleared only after PickObjects returns, so pressing Esc
                        // during a pick keeps the earlier picks and the dialog simply reopens.
                        var refs = uidoc.Selection.PickObjects(ObjectType.Element, new GridOnlyFilter(), "Select grids to renumber.");
                        selection.Clear();
                        foreach (var r in refs)
                        {
                            if (r != null) selection.Add(r.ElementId);
                        }
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        // Keep dialog open for OK
                    }
                    continue;
                }

                // Null becomes empty and whitespace is trimmed, so a blank seed is caught by the
                // check below.
                prefix = (dlg.Prefix ?? string.Empty).Trim();
                seedInput = (dlg.Seed ?? string.Empty).Trim();
                direction = dlg.Direction;
                break;
            }

            if (string.IsNullOrEmpty(seedInput))
            {
                TaskDialog.Show("Number Grid", "Seed is required (examples: 1, 001, A, aa).");
                return Result.Cancelled;
            }

            // A seed made only of ASCII digits counts upward as an integer; any other seed must be
            // letters only.
            bool isNumeric = IsIntString(seedInput);
            int width = 0;
            int intSeed = 0;
            bool seedLower = false;
            int letterSeed = 0;

            if (isNumeric)
            {
                intSeed = int.Parse(seedInput);
                // A leading zero fixes the digit width: "007" gives width 3, so numbers print as
                // 007, 008 and so on, while "7" prints 7, 8. Values that outgrow the width print
                // all their digits.
                if (seedInput.StartsWith("0")) width = seedInput.Length;
            }
            else
            {
                try
                {
                    // Output is lowercase only when every letter in the seed is lowercase; a
                    // mixed-case seed such as "Ab" yields uppercase.
                    seedLower = IsLowerCase(seedInput);
                    letterSeed = LettersToInt(seedInput);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Number Grid", $"Invalid seed: {ex.Message}");
                    return Result.Cancelled;
                }
            }

            // Grid sources are tried in order: ids picked through the dialog, then elements
            // already selected, then a fresh pick. Ids that are not grids are dropped at each
            // stage.
            var grids = new List<Grid>();
            if (selection.Count > 0)
            {
                foreach (var id in selection)
                {
                    var g = doc.GetElement(id) as Grid;
                    if (g != null && !grids.Contains(g)) grids.Add(g);
                }
            }

            if (grids.Count == 0)
            {
                var preIds = uidoc.Selection.GetElementIds();
                if (preIds != null && preIds.Count > 0)
                {
                    foreach (var id in preIds)
                    {
                        var g = doc.GetElement(id) as Grid;
                        if (g != null && !grids.Contains(g)) grids.Add(g);
                    }
                }
            }

            if (grids.Count == 0)
            {
                try
                {
                    var refs = uidoc.Selection.PickObjects(ObjectType.Element, new GridOnlyFilter(), "Select grids to renumber.");
                    foreach (var r in refs)
                    {
                        var g = doc.GetElement(r) as Grid;
                        if (g != null && !grids.Contains(g)) grids.Add(g);
                    }
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Unlike the pick inside the dialog loop, Esc here ends the command.
                    return Result.Cancelled;
                }
            }

            if (grids.Count == 0)
            {
                TaskDialog.Show("Number Grid", "No Grid elements found.");
                return Result.Cancelled;
            }

            // Grids are compared by curve midpoint (normalized parameter 0.5). For example,
            // LeftToRight with midpoint X values 10, -5 and 3 numbers them in the order -5, 3, 10.
            // Only one coordinate is compared, so grids that share it have no fixed order.
            grids.Sort((a, b) =>
            {
                var ca = a.Curve.Evaluate(0.5, true);
                var cb = b.Curve.Evaluate(0.5, true);

                switch (direction)
                {
                    case GridNumberDirection.LeftToRight:
                        return ca.X.CompareTo(cb.X);
                    case GridNumberDirection.RightToLeft:
                        return cb.X.CompareTo(ca.X);
                    case GridNumberDirection.BottomToTop:
                        return ca.Y.CompareTo(cb.Y);
                    case GridNumberDirection.TopToBottom:
                        return cb.Y.CompareTo(ca.Y);
                    default:
                        return ca.X.CompareTo(cb.X);
                }
            });

            int changed = 0;
            var failed = new List<string>();

            using (var t = new Transaction(doc, "BIMQ - Number Grid"))
            {
                t.Start();

                // Every grid first takes a unique temporary name, so a new name still held by
                // another grid of the set (labels reordered, say) is free when its turn comes.
                var oldNames = grids.Select(g => g.Name).ToList();
                foreach (var g in grids)
                {
                    try { g.Name = Guid.NewGuid().ToString("N"); } catch { }
                }

                for (int i = 0; i < grids.Count; i++)
                {
                    var g = grids[i];

                    string core;
                    // The value is the seed plus the grid's position: seed "A" (1) with four grids
                    // gives A, B, C, D, and seed "Y" (25) gives Y, Z, AA, AB.
                    if (isNumeric)
                    {
                        int val = intSeed + i;
                        core = width > 0 ? val.ToString(new string('0', width)) : val.ToString();
                    }
                    else
                    {
                        int val = letterSeed + i;
                        var baseLetters = IntToLetters(val);
                        core = seedLower ? baseLetters.ToLowerInvariant() : baseLetters.ToUpperInvariant();
                    }

                    string newName = prefix + core;

                    try
                    {
                        // The datum text parameter is set when it holds a string; otherwise the
                        // element name is set directly.
                        var p = g.get_Parameter(BuiltInParameter.DATUM_TEXT);
                        if (p != null && p.StorageType == StorageType.String)
                            p.Set(newName);
                        else
                            g.Name = newName;

                        changed++;
                    }
                    catch (Exception ex)
                    {
                        failed.Add($"{g.Id}: {ex.Message}");
                        // A grid that can't take its new name gets its old one back. An earlier
                        // grid of the set that took that name gives it up and gets its own old
                        // one back, and so on, so no grid keeps a temporary name.
                        for (int k = i; k >= 0; )
                        {
                            int holder = grids.FindIndex(x => x.Name == oldNames[k]);
                            if (holder >= 0)
                            {
                                try { grids[holder].Name = Guid.NewGuid().ToString("N"); } catch { }
                                changed--;
                                failed.Add($"{grids[holder].Id}: gave its new name back to {grids[k].Id}");
                            }
                            try { grids[k].Name = oldNames[k]; } catch { }
                            k = holder;
                        }
                    }
                }

                t.Commit();
            }

            return ShowSummary("Number Grid", "Renamed: " + changed, failed);
        }

        /// <summary>
        /// Shows the counts and the failures in one TaskDialog and returns Succeeded; the other
        /// commands end with it too.
        /// </summary>
        internal static Result ShowSummary(string title, string counts, List<string> failed)
        {
            var sb = new StringBuilder();
            sb.AppendLine(counts);
            if (failed.Count > 0)
            {
                sb.AppendLine("Failed: " + failed.Count);
                // At most ten failures are listed, and an ellipsis marks the rest.
                int show = Math.Min(failed.Count, 10);
                for (int i = 0; i < show; i++)
                    sb.AppendLine(" - " + failed[i]);
                if (failed.Count > show) sb.AppendLine(" ...");
            }

            TaskDialog.Show(title, sb.ToString());
            return Result.Succeeded;
        }

        /// <summary>
        /// Accepts only the characters 0 to 9; signs, spaces and empty strings fail, so "-1" goes
        /// to the letter path and is rejected there.
        /// </summary>
        internal static bool IsIntString(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the string holds at least one letter and every letter is
        /// lowercase.
        /// </summary>
        internal static bool IsLowerCase(string s)
        {
            bool any = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (char.IsLetter(ch))
                {
                    any = true;
                    if (!char.IsLower(ch)) return false;
                }
            }
            return any;
        }

        /// <summary>
        /// Reads letters as bijective base 26 with A = 1 through Z = 26, ignoring case: "AA" = 1*26
        /// + 1 = 27 and "AB" = 28. Any non-letter throws ArgumentException, which Execute reports
        /// as an invalid seed.
        /// </summary>
        internal static int LettersToInt(string s)
        {
            if (string.IsNullOrEmpty(s)) throw new ArgumentException("Seed letters required.");
            int res = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = char.ToUpperInvariant(s[i]);
                if (ch < 'A' || ch > 'Z') throw new ArgumentException("Seed letters must be A-Z only.");
                res = res * 26 + ((ch - 'A') + 1);
            }
            return res;

        }

        /// <summary>
        /// Reverses LettersToInt by subtracting 1 before each step so that 26 maps to Z. For 28,
        /// (28-1) % 26 = 1 gives B, then (28-1) / 26 = 1 gives A, and reversing yields "AB". Zero
        /// or negative input returns "A".
        /// </summary>
        internal static string IntToLetters(int val)
        {
            if (val <= 0) return "A";
            var chars = new List<char>();
            while (val > 0)
            {
                int rem = (val - 1) % 26;
                chars.Add((char)('A' + rem));
                val = (val - 1) / 26;
            }
            chars.Reverse();
            return new string(chars.ToArray());
        }
    }
}
