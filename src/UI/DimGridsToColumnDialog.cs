/*
 * A modal WPF window, built in code, that shows every field of DimGridsToColumnOptions: the
 * dimensions for grids running up the view (horizontal dimensions), those for grids running across
 * it (vertical dimensions), the offsets in millimetres and the dimension type by name. The caller
 * reopens it after each pick with the counts and the last options. Select Columns & Grids, OK and
 * Cancel set ResultKind and close; OK first checks that every offset is a number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TorsaNix.UI
{
    /// <summary>
    /// Lays out a single vertical form in _stack: the pick row, the horizontal-dimension section,
    /// the vertical-dimension section, then the dimension type. Options reads the controls anew on
    /// each get, so reading it after the window has closed still gives what the user last entered.
    /// </summary>
    public class DimGridsToColumnDialog : ToolDialog
    {
        /// <summary>
        /// Every Add helper appends to this panel, so the order of the calls in the constructor is
        /// the order on screen. A field initializer runs before any constructor body, so the panel
        /// exists by the time the helpers use it.
        /// </summary>
        private readonly StackPanel _stack = new StackPanel { Margin = new Thickness(12) };
        private readonly CheckBox _cbGridToLeft, _cbGridToRight, _cbColumnWidth, _cbAbove;
        private readonly CheckBox _cbGridToTop, _cbGridToBottom, _cbColumnHeight, _cbOnRight;
        private readonly TextBox _tbEdgesOffset, _tbWidthOffset, _tbVerEdgesOffset, _tbVerHeightOffset;
        private readonly ComboBox _cbDimType;

        /// <summary>
        /// Only Finish changes this. Closing from the title bar skips Finish, so the value stays
        /// None.
        /// </summary>
        public DimGridsToColumnResultKind ResultKind { get; private set; } = DimGridsToColumnResultKind.None;

        /// <summary>Read after closing; offsets that are not numbers read as 0.</summary>
        public DimGridsToColumnOptions Options => new DimGridsToColumnOptions
        {
            GridToLeft = _cbGridToLeft.IsChecked == true,
            GridToRight = _cbGridToRight.IsChecked == true,
            ColumnWidth = _cbColumnWidth.IsChecked == true,
            EdgesOffsetMm = Number(_tbEdgesOffset) ?? 0,
            WidthOffsetMm = Number(_tbWidthOffset) ?? 0,
            HorizontalAbove = _cbAbove.IsChecked == true,
            VerGridToTop = _cbGridToTop.IsChecked == true,
            VerGridToBottom = _cbGridToBottom.IsChecked == true,
            VerColumnHeight = _cbColumnHeight.IsChecked == true,
            VerEdgesOffsetMm = Number(_tbVerEdgesOffset) ?? 0,
            VerHeightOffsetMm = Number(_tbVerHeightOffset) ?? 0,
            VerticalOnRight = _cbOnRight.IsChecked == true,
            DimTypeName = _cbDimType.SelectedItem as string
        };

        /// <summary>
        /// columnsCount and gridsCount are only shown as text. The picked elements themselves stay
        /// with the caller.
        /// </summary>
        public DimGridsToColumnDialog(IList<string> dimTypeNames, DimGridsToColumnOptions options, int columnsCount, int gridsCount)
            : base("Grid → Column Dimensions", 420, 560)
        {
            // The pick closes the dialog so the caller can pick in the model, then reopens it.
            var panelSel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var btnPick = new Button { Content = "Select Columns & Grids", MinWidth = 150, Margin = new Thickness(0, 0, 8, 0) };
            // Because Finish sets DialogResult to true for any kind but Cancel, a pick also ends
            // with DialogResult true. The caller must check ResultKind to tell a pick apart from
            // OK.
            btnPick.Click += (s, e) => Finish(DimGridsToColumnResultKind.SelectColumnsGrids);
            panelSel.Children.Add(btnPick);
            panelSel.Children.Add(new TextBlock
            {
                Text = string.Format("Columns: {0}   Grids: {1}", columnsCount, gridsCount),
                VerticalAlignment = VerticalAlignment.Center
            });
            _stack.Children.Add(panelSel);

            AddHeader("Grids running up the view (horizontal dimensions)");
            _cbGridToLeft = AddCheck("Grid to column's left face", options.GridToLeft);
            _cbGridToRight = AddCheck("Grid to column's right face", options.GridToRight);
            _cbColumnWidth = AddCheck("Column width", options.ColumnWidth);
            _tbEdgesOffset = AddNumber("Edges offset (mm):", options.EdgesOffsetMm);
            _tbWidthOffset = AddNumber("Width offset (mm):", options.WidthOffsetMm);
            _cbAbove = AddCheck("Place above the column (else below)", options.HorizontalAbove);

            AddHeader("Grids running across the view (vertical dimensions)");
            _cbGridToTop = AddCheck("Grid to column's top face", options.VerGridToTop);
            _cbGridToBottom = AddCheck("Grid to column's bottom face", options.VerGridToBottom);
            _cbColumnHeight = AddCheck("Column height", options.VerColumnHeight);
            _tbVerEdgesOffset = AddNumber("Edges offset (mm):", options.VerEdgesOffsetMm);
            _tbVerHeightOffset = AddNumber("Height offset (mm):", options.VerHeightOffsetMm);
            _cbOnRight = AddCheck("Place on the right of the column (else left)", options.VerticalOnRight);

            AddHeader("Dimension type");
            // ItemsSource is set before SelectedItem in this initializer, so the saved name is
            // looked up in the list. If that name is null or not in the list, nothing is selected.
            _cbDimType = new ComboBox { ItemsSource = dimTypeNames, SelectedItem = options.DimTypeName };
            // This falls back to the first name. With names {"A", "B"} and a saved "C", "A" is
            // chosen. With an empty list nothing is selected, and Options gives a null
            // DimTypeName.
            if (_cbDimType.SelectedItem == null && dimTypeNames.Count > 0) _cbDimType.SelectedIndex = 0;
            _stack.Children.Add(_cbDimType);

            // The base constructor has already docked the buttons at the bottom, so this panel, as
            // Root's last child, fills the space above them.
            Root.Children.Add(_stack);
        }

        private void AddHeader(string text) =>
            _stack.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 4) });

        private CheckBox AddCheck(string text, bool value)
        {
            var cb = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 0, 0, 4) };
            _stack.Children.Add(cb);
            return cb;
        }

        /// <summary>
        /// The label has a fixed width of 150 and is docked left. The text box, as the row's last
        /// child, takes the rest of the width.
        /// </summary>
        private TextBox AddNumber(string label, double value)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var lbl = new Label { Content = label, Width = 150, Padding = new Thickness(0) };
            DockPanel.SetDock(lbl, Dock.Left);
            // The value is written in the current culture, the same one Number parses with, so it
            // reads back unchanged. For example, 12.5 shows as "12,5" in a culture that uses a
            // decimal comma and still parses back to 12.5.
            var tb = new TextBox { Text = value.ToString(CultureInfo.CurrentCulture) };
            row.Children.Add(lbl);
            row.Children.Add(tb);
            _stack.Children.Add(row);
            return tb;
        }

        /// <summary>
        /// Gives null for empty or non-numeric text. NumberStyles.Float allows surrounding spaces,
        /// a sign, a decimal point and an exponent, but no thousands separator. So in an English
        /// culture "1e3" gives 1000, while "1,000" gives null and OK is refused.
        /// </summary>
        private static double? Number(TextBox tb) =>
            double.TryParse(tb.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v) ? v : (double?)null;

        protected override void OnOk()
        {
            // All four offset boxes are checked in order. The first bad one shows the message once
            // and stops the loop.
            foreach (var tb in new[] { _tbEdgesOffset, _tbWidthOffset, _tbVerEdgesOffset, _tbVerHeightOffset })
            {
                if (Number(tb) == null)
                {
                    // Returning without setting DialogResult keeps the dialog open.
                    MessageBox.Show(this, "Offsets must be numbers (millimetres).", Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }
            // This is reached only when all four boxes parse, so after OK the fallback to 0 in
            // Options never applies. It matters only when Options is read after a pick or a
            // cancel.
            Finish(DimGridsToColumnResultKind.Ok);
        }

        protected override void OnCancel() => Finish(DimGridsToColumnResultKind.Cancel);

        private void Finish(DimGridsToColumnResultKind kind)
        {
            ResultKind = kind;
            // OK and a pick both give true here. Only Cancel gives false.
            DialogResult = kind != DimGridsToColumnResultKind.Cancel;
            Close();
        }
    }
}
