/*
 * Holds one clash between elements A and B, with their categories, link names, distance in
 * millimetres, a status that starts as Clash and an empty assignee.
 */
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    public class ClashRecord
    {
        public int Index { get; set; }
        public ElementId AId { get; set; }
        public ElementId BId { get; set; }
        public string ACategory { get; set; }
        public string BCategory { get; set; }
        public string ALinkName { get; set; }
        public string BLinkName { get; set; }
        public double DistanceMm { get; set; }

        /// <summary>
        /// Null or InvalidElementId gives an empty string, so missing ids never show as a number.
        /// </summary>
        public string AIdText =>
            AId != null && AId != ElementId.InvalidElementId ? AId.ToString() : string.Empty;

        public string BIdText =>
            BId != null && BId != ElementId.InvalidElementId ? BId.ToString() : string.Empty;

        /// <summary>
        /// Example: ids 12 and 34 give "12-34"; with A missing the key becomes "-34".
        /// </summary>
        public string Key => AIdText + "-" + BIdText;

        public ClashStatus Status { get; set; } = ClashStatus.Clash;
        public string Assign { get; set; } = "";
    }
}
