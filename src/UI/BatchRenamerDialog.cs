/*
 * The dialog of Batch Renamer, built in code on ToolDialog: Find, Replace, Prefix and Suffix boxes
 * above a preview list of old → new names that is rebuilt on every keystroke with the rule the
 * command applies (CmdBatchRenamer.NewName).
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TorsaNix.Commands;

namespace TorsaNix.UI
{
    public class BatchRenamerDialog : ToolDialog
    {
        /// <summary>
        /// These names are kept so the preview can be rebuilt on every edit, in the order they were
        /// given.
        /// </summary>
        private readonly IList<string> _oldNames;
        private readonly TextBox _tbFind = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _tbReplace = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _tbPrefix = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox _tbSuffix = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
        private readonly ListBox _preview = new ListBox();

        /// <summary>
        /// These properties read the boxes' current text, so the command sees the values as they
        /// were when the dialog closed.
        /// </summary>
        public string Find => _tbFind.Text;
        public string Replace => _tbReplace.Text;
        public string Prefix => _tbPrefix.Text;
        public string Suffix => _tbSuffix.Text;

        public BatchRenamerDialog(IList<string> oldNames) : base("Batch Renamer", 520, 520)
        {
            _oldNames = oldNames;
            var form = new DockPanel { Margin = new Thickness(12) };
            // The first column holds the labels at 90 units wide, and the boxes take the rest. The
            // loop adds one auto-height row per box.
            var fields = new Grid();
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var boxes = new[] { _tbFind, _tbReplace, _tbPrefix, _tbSuffix };
            var labels = new[] { "Find:", "Replace:", "Prefix:", "Suffix:" };
            // The boxes and labels arrays are paired by index, so box i gets label i in row i.
            for (int i = 0; i < boxes.Length; i++)
            {
                fields.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var lbl = new Label { Content = labels[i], Padding = new Thickness(0, 2, 0, 0) };
                Grid.SetRow(lbl, i);
                Grid.SetRow(boxes[i], i); Grid.SetColumn(boxes[i], 1);
                fields.Children.Add(lbl);
                fields.Children.Add(boxes[i]);
                // Any edit in any of the four boxes rebuilds the whole preview.
                boxes[i].TextChanged += (s, e) => UpdatePreview();
            }
            DockPanel.SetDock(fields, Dock.Top);
            form.Children.Add(fields);
            var lblPreview = new Label { Content = "Preview (old → new):", Padding = new Thickness(0, 6, 0, 4) };
            DockPanel.SetDock(lblPreview, Dock.Top);
            form.Children.Add(lblPreview);
            // The preview is added last and not docked, so it fills the rest of the DockPanel
            // under the fields.
            form.Children.Add(_preview);
            Root.Children.Add(form);
            // This first call fills the preview before any typing, with all four fields still
            // empty.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // The list is cleared and refilled on each change, so every keystroke costs one
            // NewName call per name.
            _preview.Items.Clear();
            // Each row is the old name and the name from CmdBatchRenamer.NewName, the same rule
            // the command applies, so the preview matches what the command will rename to.
            foreach (var name in _oldNames)
                _preview.Items.Add(name + "  →  " + CmdBatchRenamer.NewName(name, Find, Replace, Prefix, Suffix));
        }
    }
}
