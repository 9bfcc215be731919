/*
 * The sheet check-list the sheet tools' dialogs share: a Select All box above a scrolling list of
 * one check box per sheet ("number - name"), sorted by number. Sheets whose ids are in the
 * preselected set (those selected in the project browser) start checked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    public class SheetCheckList : DockPanel
    {
        private readonly List<CheckBox> _boxes = new List<CheckBox>();

        public IList<ElementId> CheckedIds => _boxes.Where(b => b.IsChecked == true).Select(b => (ElementId)b.Tag).ToList();

        public SheetCheckList(IEnumerable<ViewSheet> sheets, ICollection<ElementId> preselected)
        {
            var selectAll = new CheckBox { Content = "Select All", Margin = new Thickness(0, 0, 0, 6) };
            selectAll.Checked += (s, e) => _boxes.ForEach(b => b.IsChecked = true);
            selectAll.Unchecked += (s, e) => _boxes.ForEach(b => b.IsChecked = false);
            SetDock(selectAll, Dock.Top);
            Children.Add(selectAll);

            var stack = new StackPanel();
            foreach (var sheet in sheets.OrderBy(s => s.SheetNumber))
            {
                var cb = new CheckBox
                {
                    Content = sheet.SheetNumber + " - " + sheet.Name,
                    Tag = sheet.Id,
                    IsChecked = preselected.Contains(sheet.Id),
                    Margin = new Thickness(12, 2, 0, 2)
                };
                _boxes.Add(cb);
                stack.Children.Add(cb);
            }
            Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack });
        }
    }
}
