/*
 * Builds, entirely in code, a WPF window that lists family rows, lets the user filter, check,
 * rename and delete them, and reports counts and sizes. The constructor copies the incoming rows
 * into a master list, then lays out a summary and search header, a grid with check box, name, size
 * and action columns, and a footer. ApplyFilter is the one refresh path: it filters the master
 * list by name, sorts it, rebinds the grid and recomputes the summary. Renames and deletions
 * change the Revit document inside transactions and update the master list and the checked-row set
 * before calling ApplyFilter, so the grid never shows a row that has been removed from that list.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Binding = System.Windows.Data.Binding;
using TextBox = System.Windows.Controls.TextBox;

namespace TorsaNix.UI
{
    /// <summary>
    /// A modal-style report window bound to one Revit document; every edit it makes goes through
    /// that document.
    /// </summary>
    public class RevitFamilySizeDialog : Window
    {
        private readonly UIApplication _uiapp;
        private readonly Document _doc;
        private readonly DataGrid _grid;
        private readonly TextBlock _summary;
        /// <summary>
        /// Master list owned by the window, copied from the constructor argument so removals here
        /// never touch the caller's sequence; every filtered view is rebuilt from it.
        /// </summary>
        private readonly List<CmdRevitFamilySize.FamilySizeRow> _allRows;
        /// <summary>
        /// Checked rows, tracked by reference. A set makes repeated Adds harmless, and rows stay in
        /// it while a search hides them, so a bulk delete also removes checked rows that are not
        /// currently visible.
        /// </summary>
        private readonly HashSet<CmdRevitFamilySize.FamilySizeRow> _selectedRows = new HashSet<CmdRevitFamilySize.FamilySizeRow>();
        private readonly TextBox _searchBox;

        public RevitFamilySizeDialog(
            UIApplication uiapp,
            Document doc,
            IEnumerable<CmdRevitFamilySize.FamilySizeRow> rows)
        {
            _uiapp = uiapp;
            _doc = doc;
            // Materialising the rows once lets later deletions remove items from this list without
            // re-enumerating the source.
            _allRows = rows.ToList();

            Title = "Revit Family Size — Family Report";
            Width = 820;
            Height = 580;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var panel = new DockPanel { Margin = new Thickness(10) };

            // ---------------- SUMMARY AREA ----------------
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 8)
            };

            _summary = new TextBlock
            {
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 4)
            };
var searchPanel = new StackPanel
{
    Orientation = Orientation.Horizontal,
    VerticalAlignment = VerticalAlignment.Center
};

var searchLabel = new TextBlock
{
    Text = "Search:",
    VerticalAlignment = VerticalAlignment.Center,
    Margin = new Thickness(0, 0, 6, 0)
};
searchPanel.Children.Add(searchLabel);

var searchBox = new TextBox
{
    Width = 220
};
// Every keystroke re-runs the filter; there is no delay or minimum length.
searchBox.TextChanged += OnSearchTextChanged;
searchPanel.Children.Add(searchBox);
_searchBox = searchBox;

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 0)
            };

            var selectAllBtn = new Button
            {
                Content = "Select All",
                Width = 100,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Select All and Clear All act only on the rows the current search shows, not on the
            // whole master list.
            selectAllBtn.Click += (s, e) => SelectAllVisible(true);

            var clearBtn = new Button
            {
                Content = "Clear All",
                Width = 100,
                Margin = new Thickness(0, 0, 8, 0)
            };
            clearBtn.Click += (s, e) => SelectAllVisible(false);

            var deleteAllBtn = new Button
            {
                Content = "Delete Selected",
                Width = 120
            };
            deleteAllBtn.Click += (s, e) => DeleteSelectedFamilies();

            buttonPanel.Children.Add(selectAllBtn);
            buttonPanel.Children.Add(clearBtn);
            buttonPanel.Children.Add(deleteAllBtn);

            headerPanel.Children.Add(_summary);
            headerPanel.Children.Add(searchPanel);
            headerPanel.Children.Add(buttonPanel);
            DockPanel.SetDock(headerPanel, Dock.Top);
            panel.Children.Add(headerPanel);

            // ---------------- GRID ----------------
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                IsReadOnly = false,
                SelectionMode = DataGridSelectionMode.Extended
            };
            // Preview is used so the handler sees Ctrl+C before the grid's own copy command runs.
            _grid.PreviewKeyDown += OnGridPreviewKeyDown;

            // Checkbox column
            var checkTemplateColumn = new DataGridTemplateColumn
            {
                Header = "",
                Width = new DataGridLength(35)
            };
            var checkFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkFactory.SetValue(CheckBox.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            // TwoWay keeps the row's IsSelected in step with the box, while the click handler
            // below also maintains _selectedRows; both are needed because the set drives bulk
            // deletion.
            checkFactory.SetBinding(
                CheckBox.IsCheckedProperty,
                new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            // CheckBox derives from ButtonBase, so it raises the routed ButtonBase click event
            // that this handler listens for.
            checkFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnCheckBoxClick));
            checkTemplateColumn.CellTemplate = new DataTemplate { VisualTree = checkFactory };
            _grid.Columns.Add(checkTemplateColumn);

            // Name column
            var nameColumn = new DataGridTextColumn
            {
                Header = "Name",
                Binding = new Binding("Name"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                IsReadOnly = true
            };
            _grid.Columns.Add(nameColumn);

            // Size column
            var sizeColumn = new DataGridTextColumn
            {
                Header = "Size",
                Binding = new Binding("Size"),
                Width = new DataGridLength(140),
                IsReadOnly = true
            };
            _grid.Columns.Add(sizeColumn);

            // Action buttons column
            var actionTemplateColumn = new DataGridTemplateColumn
            {
                Header = "Actions",
                Width = new DataGridLength(200)
            };
            var actionPanel = new FrameworkElementFactory(typeof(StackPanel));
            actionPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            // The labels passed here are also the keys OnActionClick switches on, so renaming a
            // button label breaks its action unless both places change together.
            actionPanel.AppendChild(CreateActionButton("Rename"));
            actionPanel.AppendChild(CreateActionButton("Delete"));

            actionTemplateColumn.CellTemplate = new DataTemplate { VisualTree = actionPanel };
            _grid.Columns.Add(actionTemplateColumn);

            // Initial binding is the sorted query itself; later calls to ApplyFilter replace it
            // with a materialised list.
            _grid.ItemsSource = GetSortedRows(_allRows);

            // ---------------- FOOTER ----------------
            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0)
            };

            var btnCopy = new Button { Content = "Copy Report", Width = 110, Margin = new Thickness(0, 0, 8, 0) };
            btnCopy.Click += (s, e) => CopyReport();

            var btnClose = new Button { Content = "Close", Width = 90 };
            btnClose.Click += (s, e) => Close();

            footer.Children.Add(btnCopy);
            footer.Children.Add(btnClose);

            DockPanel.SetDock(footer, Dock.Bottom);
            panel.Children.Add(footer);
            // The grid is the panel's last child, so it fills the space between header and footer.
            panel.Children.Add(_grid);

            Content = panel;
            // The first summary covers all rows, matching the unfiltered grid.
            UpdateSummary(_allRows);
        }

        /// <summary>
        /// Builds a template button whose only link to its row is the DataContext the grid assigns
        /// at render time. ContentProperty, MarginProperty and PaddingProperty resolve through the
        /// Window's base classes to the same dependency properties Button uses.
        /// </summary>
        private FrameworkElementFactory CreateActionButton(string label)
        {
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetValue(ContentProperty, label);
            btn.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            btn.SetValue(PaddingProperty, new Thickness(6, 2, 6, 2));
            btn.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnActionClick));
            return btn;
        }

        private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Copies only the name of the grid's current SelectedItem, even when several rows are
            // selected. If no row or an empty name is found, e.Handled stays false and the grid's
            // default copy runs.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                var row = _grid.SelectedItem as CmdRevitFamilySize.FamilySizeRow;
                if (row != null && !string.IsNullOrEmpty(row.Name))
                {
                    Clipboard.SetText(row.Name);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Reads the row from the check box's DataContext and mirrors the new state into both the
        /// row and _selectedRows; a null IsChecked counts as unchecked.
        /// </summary>
        private void OnCheckBoxClick(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb == null)
                return;

            var row = cb.DataContext as CmdRevitFamilySize.FamilySizeRow;
            if (row == null)
                return;

            bool isChecked = cb.IsChecked == true;
            row.IsSelected = isChecked;

            if (isChecked)
                _selectedRows.Add(row);
            else
                _selectedRows.Remove(row);
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Matching is a case-insensitive substring test made by lowering both sides invariantly,
        /// so "door" matches "Single-Door". A whitespace-only search shows every row, and rows with
        /// an empty name never match a real keyword.
        /// </summary>
        private void ApplyFilter()
        {
            string keyword = _searchBox.Text ?? string.Empty;
            keyword = keyword.ToLowerInvariant();

            IEnumerable<CmdRevitFamilySize.FamilySizeRow> filtered = _allRows;

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                filtered = _allRows.Where(r =>
                    !string.IsNullOrEmpty(r.Name) &&
                    r.Name.ToLowerInvariant().Contains(keyword));
            }

            // ToList freezes the result, so the grid, CopyReport and SelectAllVisible all read the
            // same snapshot until the next refresh.
            var sorted = GetSortedRows(filtered).ToList();
            _grid.ItemsSource = sorted;
            _grid.Items.Refresh();
            UpdateSummary(sorted);
        }

        /// <summary>
        /// Rows with a known size (SizeBytes of zero or more) come first, largest first; negative,
        /// unknown sizes go last. For example 500, -1 and 2048 come out as 2048, 500, -1.
        /// </summary>
        private IEnumerable<CmdRevitFamilySize.FamilySizeRow> GetSortedRows(IEnumerable<CmdRevitFamilySize.FamilySizeRow> list)
        {
            return list
                .OrderByDescending(r => r.SizeBytes >= 0)
                .ThenByDescending(r => r.SizeBytes);
        }

        /// <summary>
        /// The count includes rows of unknown size, but the total adds only non-negative sizes.
        /// With sizes 1024, -1 and 512 it shows three families and 1.5 KB.
        /// </summary>
        private void UpdateSummary(IEnumerable<CmdRevitFamilySize.FamilySizeRow> rows)
        {
            int count = rows.Count();
            long totalBytes = rows.Where(r => r.SizeBytes >= 0).Sum(r => r.SizeBytes);
            _summary.Text = string.Format("Families: {0}    Total Size: {1}", count, CmdRevitFamilySize.ToReadableSize(totalBytes));
        }

        /// <summary>
        /// Copies exactly what the grid shows, filtered and sorted, as tab-separated lines with a
        /// header and CRLF breaks, so it pastes into a spreadsheet as two columns. Size is the
        /// row's display text, not its byte count.
        /// </summary>
        private void CopyReport()
        {
            var rows = _grid.ItemsSource as IEnumerable<CmdRevitFamilySize.FamilySizeRow>;
            if (rows == null)
                return;

            var lines = new List<string> { "Name\tSize" };
            lines.AddRange(rows.Select(r => r.Name + "\t" + r.Size));
            Clipboard.SetText(string.Join("\r\n", lines));
        }

        // ---------------- BUTTON ACTIONS ----------------

        private void OnActionClick(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null)
                return;

            var row = btn.DataContext as CmdRevitFamilySize.FamilySizeRow;
            if (row == null)
                return;

            // The visible label selects the action; any other content does nothing.
            string action = btn.Content as string ?? string.Empty;

            if (action == "Rename")
                RenameFamily(row);
            else if (action == "Delete")
                DeleteFamily(row);
        }

        private void RenameFamily(CmdRevitFamilySize.FamilySizeRow row)
        {
            try
            {
                // A missing element, or one that is not a Family, ends the rename silently with no
                // message.
                var family = _doc.GetElement(row.Id) as Family;
                if (family == null)
                    return;

                string newName = PromptForText(
                    "Rename Family",
                    "Enter new name for:\n" + row.Name,
                    row.Name);

                // PromptForText returns null on Cancel or when the window is closed, and that is
                // caught here along with blank or unchanged names, so no transaction is opened.
                if (string.IsNullOrWhiteSpace(newName) || newName == row.Name)
                    return;

                // Revit accepts model changes only inside a started transaction, so the rename is
                // wrapped in one.
                using (Transaction t = new Transaction(_doc, "Rename Family"))
                {
                    t.Start();
                    family.Name = newName;
                    t.Commit();
                }

                // The row is updated only after Commit succeeds; if anything before it throws, the
                // catch shows the error and the row keeps its old name. ApplyFilter then re-tests
                // the new name against the search and re-sorts.
                row.Name = newName;
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot rename family:\n" + ex.Message,
                    "Revit Family Size", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DeleteFamily(CmdRevitFamilySize.FamilySizeRow row)
        {
            try
            {
                var family = _doc.GetElement(row.Id) as Family;
                if (family == null)
                    return;

                // Confirmation comes before any transaction, so declining leaves the document
                // untouched.
                var confirm = MessageBox.Show(
                    "Are you sure you want to delete family:\n" + row.Name + " ?",
                    "Delete Family",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes)
                    return;

                using (Transaction t = new Transaction(_doc, "Delete Family"))
                {
                    t.Start();
                    _doc.Delete(row.Id);
                    t.Commit();
                }

                // The row is removed from both collections before refreshing, so it disappears
                // from the grid and from any later bulk delete.
                _allRows.Remove(row);
                _selectedRows.Remove(row);
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot delete family:\n" + ex.Message,
                    "Revit Family Size", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Changes only the rows currently bound to the grid. Refresh regenerates the rows so the
        /// check boxes show the new IsSelected values.
        /// </summary>
        private void SelectAllVisible(bool value)
        {
            var rows = _grid.ItemsSource as IEnumerable<CmdRevitFamilySize.FamilySizeRow>;
            if (rows == null)
                return;

            foreach (var r in rows)
            {
                r.IsSelected = value;
                if (value)
                    _selectedRows.Add(r);
                else
                    _selectedRows.Remove(r);
            }
            _grid.Items.Refresh();
        }

        private void DeleteSelectedFamilies()
        {
            // A snapshot is taken because _selectedRows is modified in the loop after the
            // transaction.
            var selected = _selectedRows.ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show("No families selected.",
                    "Revit Family Size", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                "Are you sure you want to delete " + selected.Count + " selected families?",
                "Delete Selected Families",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
                return;

            try
            {
                // All deletions share one transaction and are committed together. The inner catch
                // lets one failing element be skipped without abandoning the others; its row stays
                // listed and checked.
                var deleted = new List<CmdRevitFamilySize.FamilySizeRow>();
                using (Transaction t = new Transaction(_doc, "Delete Selected Families"))
                {
                    t.Start();
                    foreach (var row in selected)
                    {
                        try
                        {
                            _doc.Delete(row.Id);
                            deleted.Add(row);
                        }
                        catch
                        {
                            // skip failed deletions
                        }
                    }
                    t.Commit();
                }

                foreach (var row in deleted)
                {
                    _allRows.Remove(row);
                    _selectedRows.Remove(row);
                }

                // One refresh after the loop updates the grid and summary once for the whole
                // batch.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Cannot delete selected families:\n" + ex.Message,
                    "Revit Family Size", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shows a blocking dialog and returns the typed text on OK, or null on Cancel or closing.
        /// The closures below write to the captured result before the window closes, and ShowDialog
        /// returns only after that.
        /// </summary>
        private string PromptForText(string title, string message, string defaultValue)
        {
            var dlg = new Window
            {
                Title = title,
                Width = 360,
                Height = 170,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow
            };

            var panel = new DockPanel { Margin = new Thickness(10) };
            var label = new TextBlock { Text = message, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            DockPanel.SetDock(label, Dock.Top);
            panel.Children.Add(label);

            // The current name is pre-filled, so confirming unchanged input returns the same text
            // and RenameFamily treats it as no change.
            var txtInput = new TextBox { Text = defaultValue ?? string.Empty, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(txtInput, Dock.Top);
            panel.Children.Add(txtInput);

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            string result = null;

            var btnOk = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 6, 0) };
            btnOk.Click += (s, e) =>
            {
                result = txtInput.Text;
                dlg.DialogResult = true;
                dlg.Close();
            };

            var btnCancel = new Button { Content = "Cancel", Width = 70 };
            btnCancel.Click += (s, e) =>
            {
                dlg.DialogResult = false;
                dlg.Close();
            };

            buttonPanel.Children.Add(btnOk);
            buttonPanel.Children.Add(btnCancel);
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            panel.Children.Add(buttonPanel);

            dlg.Content = panel;
            dlg.ShowDialog();
            return result;
        }
    }
}
