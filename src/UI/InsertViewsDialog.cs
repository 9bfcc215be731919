/*
 * The dialog of Insert Views into Sheets, built in code on ToolDialog: one row per sheet with a
 * choice of the views that can still be placed on it, or none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    /// <summary>Each sheet with a choice of the views that can still be placed on it, or none.</summary>
    public class InsertViewsDialog : ToolDialog
    {
        private readonly Dictionary<ElementId, ComboBox> _choices = new Dictionary<ElementId, ComboBox>();

        /// <summary>Sheet id to the chosen view's id, for the sheets where a view was chosen.</summary>
        public IDictionary<ElementId, ElementId> Choices => _choices
            .Where(c => c.Value.SelectedItem is ComboBoxItem item && item.Tag is ElementId)
            .ToDictionary(c => c.Key, c => (ElementId)((ComboBoxItem)c.Value.SelectedItem).Tag);

        public InsertViewsDialog(IDictionary<ViewSheet, IList<View>> placeable)
            : base("Insert Views into Sheets", 560, 560)
        {
            var stack = new StackPanel { Margin = new Thickness(12) };
            foreach (var kvp in placeable.OrderBy(k => k.Key.SheetNumber))
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var lbl = new TextBlock { Text = kvp.Key.SheetNumber + " - " + kvp.Key.Name, Width = 220, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(lbl, Dock.Left);
                var cb = new ComboBox();
                cb.Items.Add(new ComboBoxItem { Content = "(none)" });
                foreach (var view in kvp.Value.OrderBy(v => v.Name))
                    cb.Items.Add(new ComboBoxItem { Content = view.Name, Tag = view.Id });
                cb.SelectedIndex = 0;
                _choices[kvp.Key.Id] = cb;
                row.Children.Add(lbl);
                row.Children.Add(cb);
                stack.Children.Add(row);
            }
            Root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack });
        }
    }
}
