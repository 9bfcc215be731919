/*
 * Shows a WPF dialog built in code that lists Revit views by group, with each view as a checkbox
 * that carries its ElementId in Tag. The global and per-group select-all boxes push their state
 * down to the enabled child boxes, and the active view is shown disabled so it cannot be selected.
 * Once the dialog returns true, SelectedIds gathers the ids of the checked, enabled children from
 * the group map.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    public class ViewPurgeDialog : Window
    {
        public IList<ElementId> SelectedIds
        {
            get
            {
                var list = new List<ElementId>();
                // Collect checked children across all groups; disabled ones are always unchecked.
                foreach (var kvp in _groupToChildren)
                {
                    foreach (var cb in kvp.Value)
                    {
                        // The cast relies on every child box getting the view's ElementId as its
                        // Tag when the constructor builds it.
                        if (cb.IsChecked == true && cb.IsEnabled)
                            list.Add((ElementId)cb.Tag);
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Keys are the per-group select-all boxes and values are their view boxes in display
        /// order. After the layout is built, this map is the only way the code reaches the boxes.
        /// </summary>
        private readonly Dictionary<CheckBox, List<CheckBox>> _groupToChildren
                    = new Dictionary<CheckBox, List<CheckBox>>();


        private readonly Dictionary<string, List<ViewInfo>> _groups;
        private readonly CheckBox _selectAll = new CheckBox { Content = "Select All", Margin = new Thickness(6,6,6,12) };
        private readonly ScrollViewer _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly StackPanel _stack = new StackPanel { Margin = new Thickness(8) };

        public ViewPurgeDialog(Dictionary<string, List<ViewInfo>> groups)
        {
            // Groups are stored in key order so they are laid out alphabetically. The view lists
            // are the caller's own list objects, assigned by reference.
            _groups = new Dictionary<string, List<ViewInfo>>();
            foreach (var kvp in groups.OrderBy(k => k.Key))
                _groups[kvp.Key] = kvp.Value;
            Title = "Purge Unused Views";
            Width = 780; Height = 620; WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // root
            var root = new DockPanel();
            Content = root;

            // buttons bar
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            var btnOk = new Button { Content = "Delete Views", MinWidth = 120, Margin = new Thickness(6) };
            var btnCancel = new Button { Content = "Close", MinWidth = 90, Margin = new Thickness(6) };
            // Both buttons set DialogResult before closing, so only Delete Views gives the caller
            // a true result.
            btnOk.Click += (s, e) => { DialogResult = true; Close(); };
            btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
            // The button bar is docked to the bottom and added first, so the scroll viewer, as the
            // last child, fills the remaining space.
            DockPanel.SetDock(bar, Dock.Bottom);
            bar.Children.Add(btnOk);
            bar.Children.Add(btnCancel);
            root.Children.Add(bar);

            // select all
            _selectAll.Checked += (s, e) => SetAll(true);
            _selectAll.Unchecked += (s, e) => SetAll(false);
            _stack.Children.Add(_selectAll);

            // groups
            foreach (var kvp in _groups)
            {
                var key = kvp.Key;
                var views = kvp.Value;
                // The count in the header includes the disabled active view; for example, a group
                // of 4 views that holds the active one still shows 4.
                var gb = new GroupBox { Header = string.Format("{0} ({1})", key, views.Count), Margin = new Thickness(0, 0, 0, 8) };
                var panel = new StackPanel { Margin = new Thickness(6) };
                gb.Content = panel;


                var cbGroup = new CheckBox { Content = "Select All (this group)", Margin = new Thickness(0, 0, 0, 6) };
                var groupChildren = new List<CheckBox>();
                // The group box is registered before its children exist; the loop below fills the
                // same list through the shared reference.
                _groupToChildren[cbGroup] = groupChildren;

                // State flows only downward: changing a child never updates its group box or the
                // global Select All box.
                cbGroup.Checked += (s, e) => SetGroup(cbGroup, true);
                cbGroup.Unchecked += (s, e) => SetGroup(cbGroup, false);
                panel.Children.Add(cbGroup);

                foreach (var info in views.OrderBy(x => x.Name))
                {
                    // The active view is labelled with its name and a marker, while the other
                    // views show the text from ViewInfo's ToString.
                    var content = info.IsActive ? (info.Name + "  (Active)") : info.ToString();
                    var cb = new CheckBox
                    {
                        Content = content,
                        Tag = info.Id,
                        Margin = new Thickness(12, 2, 0, 2)
                    };

                    // protect active view
                    if (info.IsActive)
                    {
                        cb.IsEnabled = false;
                        cb.ToolTip = "This is the active view and cannot be deleted.";
                    }

                    groupChildren.Add(cb);
                    panel.Children.Add(cb);
                }

                _stack.Children.Add(gb);
            }

            _scroll.Content = _stack;
            root.Children.Add(_scroll);
        }


        /// <summary>
        /// Setting a group box's IsChecked raises its Checked or Unchecked handler when the value
        /// changes, so SetGroup also runs for that group before the child loop below sets the same
        /// enabled children again.
        /// </summary>
        private void SetAll(bool state)
        {
            // Update group checkboxes
            foreach (var gcb in _groupToChildren.Keys) gcb.IsChecked = state;

            // Update enabled children; disabled ones stay unchecked
            foreach (var kvp in _groupToChildren)
            {
                foreach (var child in kvp.Value)
                    if (child.IsEnabled) child.IsChecked = state;
            }
        }

        private void SetGroup(CheckBox group, bool state)
        {
            List<CheckBox> children;
            if (_groupToChildren.TryGetValue(group, out children))
            {
                foreach (var child in children)
                    if (child.IsEnabled) child.IsChecked = state;
            }
        }

    }
}
