/*
 * The dialog of Batch Family Placement, built in code on ToolDialog: the loaded family types
 * ("Family : Type") and the spacing x in millimetres. OK refuses a spacing that is not a positive
 * number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    public class BatchFamilyPlacementDialog : ToolDialog
    {
        /// <summary>
        /// Each item shows "Family : Type", sorted by family name and then by type name. Its Tag
        /// holds the symbol id that SymbolId returns.
        /// </summary>
        private readonly ComboBox _cbType = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox _tbSpacing = new TextBox { Text = "1000", Margin = new Thickness(0, 0, 0, 8) };

        public ElementId SymbolId => (ElementId)((ComboBoxItem)_cbType.SelectedItem).Tag;
        /// <summary>
        /// This parses with the current culture, the same way OnOk checks it, so any text OnOk
        /// accepted reads the same here. Example: "1,5" is 1.5 in a culture whose decimal sign is a
        /// comma.
        /// </summary>
        public double SpacingMm => double.Parse(_tbSpacing.Text, NumberStyles.Float, CultureInfo.CurrentCulture);

        public BatchFamilyPlacementDialog(IList<FamilySymbol> symbols) : base("Batch Family Placement", 420, 220)
        {
            var stack = new StackPanel { Margin = new Thickness(12) };
            stack.Children.Add(new Label { Content = "Family type:", Padding = new Thickness(0, 0, 0, 4) });
            foreach (var symbol in symbols.OrderBy(s => s.FamilyName).ThenBy(s => s.Name))
                _cbType.Items.Add(new ComboBoxItem { Content = symbol.FamilyName + " : " + symbol.Name, Tag = symbol.Id });
            _cbType.SelectedIndex = 0;
            stack.Children.Add(_cbType);
            stack.Children.Add(new Label { Content = "Spacing x (mm); walls are kept x/2 away:", Padding = new Thickness(0, 0, 0, 4) });
            stack.Children.Add(_tbSpacing);
            Root.Children.Add(stack);
        }

        protected override void OnOk()
        {
            // The !(x > 0) test rejects zero, negative values and NaN, because any comparison with
            // NaN is false.
            if (!double.TryParse(_tbSpacing.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double x) || !(x > 0))
            {
                MessageBox.Show(this, "Spacing must be a positive number of millimetres.", Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Returning before base.OnOk keeps the dialog open so the spacing can be
                // corrected.
                return;
            }
            base.OnOk();
        }
    }
}
