/*
 * Holds the choices for dimensioning grids to columns: which sides to measure from in each
 * direction, whether to include the column's own width or height, offsets in millimetres, which
 * side the dimension line goes on, and the dimension type by name.
 */
namespace TorsaNix.UI
{
    public class DimGridsToColumnOptions
    {
        public bool GridToRight { get; set; }
        public bool GridToLeft { get; set; }

        public bool ColumnWidth { get; set; }

        public double EdgesOffsetMm { get; set; }
        public double WidthOffsetMm { get; set; }

        public bool HorizontalAbove { get; set; }

        // Vertical
        public bool VerGridToTop { get; set; }
        public bool VerGridToBottom { get; set; }

        public bool VerColumnHeight { get; set; }
        public double VerEdgesOffsetMm { get; set; }
        public double VerHeightOffsetMm { get; set; }
        public bool VerticalOnRight { get; set; }

        public string DimTypeName { get; set; }
    }
}
