/*
 * The dialog of Center Views On Sheets, built in code on ToolDialog: the reference sheet, the
 * reference view among those placed on it, and the sheets to change. OK needs a reference view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    /// <summary>The reference sheet, the reference viewport among those on it, and the sheets to change.</summary>
    public class CenterViewsDialog : ToolDialog
    {
        private readonly ComboBox _cbSheet = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly ComboBox _cbView = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly SheetCheckList _sheets;

        public ElementId ReferenceViewportId => (_cbView.SelectedItem as ComboBoxItem)?.Tag as ElementId;
        public IList<ElementId> SheetIds => _sheets.CheckedIds;

        public CenterViewsDialog(Document doc, IList<ViewSheet> sheets, ICollection<ElementId> preselected)
            : base("Center Views On Sheets", 460, 600)
        {
            var form = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(new Label { Content = "Reference sheet:", Padding = new Thickness(0, 0, 0, 4) });
            top.Children.Add(_cbSheet);
            top.Children.Add(new Label { Content = "Reference view:", Padding = new Thickness(0, 0, 0, 4) });
            top.Children.Add(_cbView);
            top.Children.Add(new Label { Content = "Sheets to center:", Padding = new Thickness(0, 0, 0, 4) });
            DockPanel.SetDock(top, Dock.Top);
            form.Children.Add(top);
            form.Children.Add(_sheets = new SheetCheckList(sheets, preselected));
            Root.Children.Add(form);

            // The view list follows the reference sheet: one item per viewport placed on it.
            _cbSheet.SelectionChanged += (s, e) =>
            {
                _cbView.Items.Clear();
                if (!(_cbSheet.SelectedItem is ComboBoxItem item)) return;
                foreach (var id in ((ViewSheet)item.Tag).GetAllViewports())
                {
                    var vp = (Viewport)doc.GetElement(id);
                    _cbView.Items.Add(new ComboBoxItem { Content = doc.GetElement(vp.ViewId).Name, Tag = id });
                }
                if (_cbView.Items.Count > 0) _cbView.SelectedIndex = 0;
            };
            foreach (var sheet in sheets.OrderBy(s => s.SheetNumber))
                _cbSheet.Items.Add(new ComboBoxItem { Content = sheet.SheetNumber + " - " + sheet.Name, Tag = sheet });
            if (_cbSheet.Items.Count > 0) _cbSheet.SelectedIndex = 0;
        }

        protected override void OnOk()
        {
            if (ReferenceViewportId == null)
            {
                MessageBox.Show(this, "Choose a reference sheet with a placed view.", Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            base.OnOk();
        }
    }
}
