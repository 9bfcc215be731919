/*
 * The dialog of Add Revision To Sheets, built in code on ToolDialog: the document's revisions
 * (sequence, date, description) and the sheets to add the chosen one to.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    /// <summary>The revision to add (sequence, date, description) and the sheets to add it to.</summary>
    public class AddRevisionDialog : ToolDialog
    {
        private readonly ComboBox _cbRevision = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly SheetCheckList _sheets;

        public ElementId RevisionId => (ElementId)((ComboBoxItem)_cbRevision.SelectedItem).Tag;
        public IList<ElementId> SheetIds => _sheets.CheckedIds;

        public AddRevisionDialog(IList<Revision> revisions, IList<ViewSheet> sheets, ICollection<ElementId> preselected)
            : base("Add Revision To Sheets", 460, 560)
        {
            var form = new DockPanel { Margin = new Thickness(12) };
            var top = new StackPanel();
            top.Children.Add(new Label { Content = "Revision:", Padding = new Thickness(0, 0, 0, 4) });
            foreach (var rev in revisions.OrderBy(r => r.SequenceNumber))
                _cbRevision.Items.Add(new ComboBoxItem { Content = $"Seq. {rev.SequenceNumber} - {rev.RevisionDate} - {rev.Description}", Tag = rev.Id });
            _cbRevision.SelectedIndex = 0;
            top.Children.Add(_cbRevision);
            top.Children.Add(new Label { Content = "Sheets:", Padding = new Thickness(0, 0, 0, 4) });
            DockPanel.SetDock(top, Dock.Top);
            form.Children.Add(top);
            form.Children.Add(_sheets = new SheetCheckList(sheets, preselected));
            Root.Children.Add(form);
        }
    }
}
