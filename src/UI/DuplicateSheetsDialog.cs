/*
 * The dialog of Duplicate Sheets With Views, built in code on ToolDialog: the sheets to duplicate,
 * how their placed views are duplicated and the suffix. OK refuses an empty suffix.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    /// <summary>Sheets to duplicate, how their placed views are duplicated, and the suffix.</summary>
    public class DuplicateSheetsDialog : ToolDialog
    {
        private readonly SheetCheckList _sheets;
        private readonly ComboBox _cbOption = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly TextBox _tbSuffix = new TextBox { Text = "-COPY", Margin = new Thickness(0, 0, 0, 8) };

        public IList<ElementId> SheetIds => _sheets.CheckedIds;
        public ViewDuplicateOption Option => (ViewDuplicateOption)((ComboBoxItem)_cbOption.SelectedItem).Tag;
        public string Suffix => _tbSuffix.Text;

        public DuplicateSheetsDialog(IEnumerable<ViewSheet> sheets, ICollection<ElementId> preselected)
            : base("Duplicate Sheets With Views", 460, 560)
        {
            var form = new DockPanel { Margin = new Thickness(12) };
            var options = new StackPanel();
            options.Children.Add(new Label { Content = "Duplicate placed views:", Padding = new Thickness(0, 0, 0, 4) });
            _cbOption.Items.Add(new ComboBoxItem { Content = "Duplicate", Tag = ViewDuplicateOption.Duplicate });
            _cbOption.Items.Add(new ComboBoxItem { Content = "Duplicate with Detailing", Tag = ViewDuplicateOption.WithDetailing });
            _cbOption.Items.Add(new ComboBoxItem { Content = "Duplicate as Dependent", Tag = ViewDuplicateOption.AsDependent });
            _cbOption.SelectedIndex = 1;
            options.Children.Add(_cbOption);
            options.Children.Add(new Label { Content = "Suffix for sheet numbers and view names:", Padding = new Thickness(0, 0, 0, 4) });
            options.Children.Add(_tbSuffix);
            DockPanel.SetDock(options, Dock.Bottom);
            form.Children.Add(options);
            form.Children.Add(_sheets = new SheetCheckList(sheets, preselected));
            Root.Children.Add(form);
        }

        protected override void OnOk()
        {
            // Sheet numbers must stay unique, so the suffix cannot be empty.
            if (string.IsNullOrWhiteSpace(Suffix))
            {
                MessageBox.Show(this, "Enter a suffix for the new sheet numbers.", Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            base.OnOk();
        }
    }
}
