/*
 * Shows a WPF dialog, built in code, where the user picks a spreadsheet file, a title block type,
 * which of the first two columns hold sheet numbers and names, and whether to skip a header row.
 * CreateSheets then opens the workbook read-only through late-bound Excel COM, walks the rows of
 * the first worksheet's used range and creates one ViewSheet per usable row in the given document.
 * Rows are skipped and tallied in CreateSheetsResult when a value is blank, the number is already
 * taken, or the name already exists in the project. Title blocks are listed from the constructor's
 * document, while sheets are created in the document passed to CreateSheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Grid = System.Windows.Controls.Grid;
using View = Autodesk.Revit.DB.View;

namespace TorsaNix.UI
{
    /// <summary>
    /// Tally returned by CreateSheets; the duplicate sets ignore case, so "A101" and "a101" are
    /// reported once.
    /// </summary>
    public class CreateSheetsResult
    {
        public int CreatedCount { get; set; }
        /// <summary>
        /// Counts fully blank rows, up to the 20 in a row that end the scan, as well as rows
        /// missing only one of the two values.
        /// </summary>
        public int EmptyOrInvalidRows { get; set; }
        public HashSet<string> DuplicateNumbers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> DuplicateNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public class CreateSheetsFromExcelDialog : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// Set only by the Browse button; CreateSheets refuses to run while it is null, blank or
        /// names a missing file.
        /// </summary>
        private string _excelPath;

        private ComboBox _cbTitleBlocks;
        private ComboBox _cbSheetNumberCol;
        private ComboBox _cbSheetNameCol;
        private TextBox _txtExcelPath;
        private CheckBox _chkSkipHeader;

        public CreateSheetsFromExcelDialog(Document doc)
        {
            _doc = doc;
            InitializeDialog();
        }

        private void InitializeDialog()
        {
            Title = "Create Sheets From Excel";
            Width = 420;
            Height = 320;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var panel = new Grid { Margin = new Thickness(12) };

            // Rows
            for (int i = 0; i < 7; i++)
                panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Row 0: Path + Browse
            var rowPath = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            _txtExcelPath = new TextBox { Width = 270, IsReadOnly = true, Margin = new Thickness(0, 0, 6, 0) };
            var btnBrowse = new Button { Content = "Browse…", Width = 90 };
            btnBrowse.Click += BtnBrowse_Click;
            rowPath.Children.Add(_txtExcelPath);
            rowPath.Children.Add(btnBrowse);
            Grid.SetRow(rowPath, 0);
            panel.Children.Add(rowPath);

            // Row 1: Title blocks label
            var lblTB = new TextBlock { Text = "Title Block:", Margin = new Thickness(0, 6, 0, 2) };
            Grid.SetRow(lblTB, 1);
            panel.Children.Add(lblTB);

            // Row 2: Title block combo
            _cbTitleBlocks = new ComboBox { Width = 366, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetRow(_cbTitleBlocks, 2);
            panel.Children.Add(_cbTitleBlocks);

            // Row 3: Sheet Number column
            var rowSN = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
            rowSN.Children.Add(new TextBlock { Text = "Sheet Number from:", Width = 160, VerticalAlignment = VerticalAlignment.Center });
            _cbSheetNumberCol = new ComboBox { Width = 90 };
            // Index 0 maps to spreadsheet column 1 and index 1 to column 2 in CreateSheets; both
            // combos may name the same column, and then number and name read the same cell.
            _cbSheetNumberCol.Items.Add("Column A");
            _cbSheetNumberCol.Items.Add("Column B");
            _cbSheetNumberCol.SelectedIndex = 0;
            rowSN.Children.Add(_cbSheetNumberCol);
            Grid.SetRow(rowSN, 3);
            panel.Children.Add(rowSN);

            // Row 4: Sheet Name column
            var rowNM = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
            rowNM.Children.Add(new TextBlock { Text = "Sheet Name from:", Width = 160, VerticalAlignment = VerticalAlignment.Center });
            _cbSheetNameCol = new ComboBox { Width = 90 };
            _cbSheetNameCol.Items.Add("Column A");
            _cbSheetNameCol.Items.Add("Column B");
            _cbSheetNameCol.SelectedIndex = 1; // default: Column B
            rowNM.Children.Add(_cbSheetNameCol);
            Grid.SetRow(rowNM, 4);
            panel.Children.Add(rowNM);

            // Row 5: Skip header checkbox
            _chkSkipHeader = new CheckBox
            {
                Content = "Skip first row (header)",
                IsChecked = true,
                Margin = new Thickness(0, 8, 0, 0)
            };
            Grid.SetRow(_chkSkipHeader, 5);
            panel.Children.Add(_chkSkipHeader);

            // Row 6: OK / Cancel
            var rowBtns = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            var btnOk = new Button { Content = "Create Sheets", Width = 110, Margin = new Thickness(6, 0, 0, 0) };
            var btnCancel = new Button { Content = "Cancel", Width = 80, Margin = new Thickness(6, 0, 0, 0) };
            btnOk.Click += (s, e) => { DialogResult = true; Close(); };
            btnCancel.Click += (s, e) => { DialogResult = false; Close(); };
            rowBtns.Children.Add(btnOk);
            rowBtns.Children.Add(btnCancel);
            Grid.SetRow(rowBtns, 6);
            panel.Children.Add(rowBtns);

            Content = panel;

            // Runs last because it fills _cbTitleBlocks, which must already exist.
            LoadTitleBlocks();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Excel Files|*.xlsx;*.xls",
                Title = "Select Excel file"
            };
            if (dlg.ShowDialog() == true)
            {
                _excelPath = dlg.FileName;
                _txtExcelPath.Text = _excelPath;
            }
        }

        /// <summary>
        /// Lists every title block type in _doc, ordered by family then type name; each item's Tag
        /// carries the type's ElementId, which CreateSheets reads back. With no title blocks
        /// nothing is selected and CreateSheets throws.
        /// </summary>
        private void LoadTitleBlocks()
        {
            _cbTitleBlocks.Items.Clear();

            var tbTypes = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<ElementType>()
                .OrderBy(t => t.FamilyName)
                .ThenBy(t => t.Name);

            foreach (var tb in tbTypes)
            {
                _cbTitleBlocks.Items.Add(new ComboBoxItem
                {
                    Content = tb.FamilyName + " : " + tb.Name,
                    Tag = tb.Id
                });
            }

            if (_cbTitleBlocks.Items.Count > 0)
                _cbTitleBlocks.SelectedIndex = 0;
        }

        /// <summary>
        /// Needs an open transaction on doc, since it creates sheets and sets their number and name
        /// without starting one. It throws InvalidOperationException before touching Excel when the
        /// file, title block or lock-file check fails. Sheets created before a later exception stay
        /// in doc unless the caller's transaction is rolled back; Excel is still closed in the
        /// finally block.
        /// </summary>
        public CreateSheetsResult CreateSheets(Document doc)
        {
            if (string.IsNullOrWhiteSpace(_excelPath) || !File.Exists(_excelPath))
                throw new InvalidOperationException("Please select a valid Excel file.");

            var titleBlockTypeId = (_cbTitleBlocks.SelectedItem as ComboBoxItem)?.Tag as ElementId;
            if (titleBlockTypeId == null)
                throw new InvalidOperationException("Please select a Title Block.");

            // Block if the workbook is currently open (Excel creates ~$filename lock file)
            string directory = Path.GetDirectoryName(_excelPath);
            string fileName = Path.GetFileName(_excelPath);
            // Example: for Book.xlsx the lock file is ~$Book.xlsx in the same folder; a null
            // directory leaves only the file name, looked up relative to the current directory.
            string lockFile = Path.Combine(directory ?? string.Empty, "~$" + fileName);
            if (File.Exists(lockFile))
            {
                throw new InvalidOperationException(
                    "The selected Excel file is currently open in Excel.\n\n" +
                    "Please close the workbook (or close all Excel windows), then run the tool again.");
            }

            var result = new CreateSheetsResult();
            object excelApp = null;
            object workbook = null;
            object sheet = null;
            object usedRange = null;

            try
            {
                // --- Late binding COM ---
                Type excelType = Type.GetTypeFromProgID("Excel.Application");
                // GetTypeFromProgID returns null when the ProgID is not registered, which is taken
                // here as Excel being absent.
                if (excelType == null)
                    throw new InvalidOperationException("Microsoft Excel is not installed.");

                excelApp = Activator.CreateInstance(excelType);
                // Keeps the hidden Excel instance from showing a window or stopping on prompts
                // while it reads.
                excelType.InvokeMember("Visible", BindingFlags.SetProperty, null, excelApp, new object[] { false });
                excelType.InvokeMember("DisplayAlerts", BindingFlags.SetProperty, null, excelApp, new object[] { false });

                object workbooks = excelType.InvokeMember("Workbooks", BindingFlags.GetProperty, null, excelApp, null);
                object missing = Type.Missing;
                // Workbooks.Open takes positional arguments, so Type.Missing fills the slots left
                // at their defaults; the file opens read-only and is not added to the recent-files
                // list.
                workbook = workbooks.GetType().InvokeMember("Open", BindingFlags.InvokeMethod, null, workbooks, new object[]
                {
                    _excelPath,          // Filename
                    missing,             // UpdateLinks
                    true,                // ReadOnly
                    missing,             // Format
                    missing,             // Password
                    missing,             // WriteResPassword
                    true,                // IgnoreReadOnlyRecommended
                    missing,             // Origin
                    missing,             // Delimiter
                    false,               // Editable (false = read only)
                    false,               // Notify
                    missing,             // Converter
                    false,               // AddToMru
                    missing,             // Local
                    missing              // CorruptLoad
                });
                Marshal.ReleaseComObject(workbooks);

                object sheets = workbook.GetType().InvokeMember("Sheets", BindingFlags.GetProperty, null, workbook, null);
                // Excel collections are 1-based, so index 1 is the first tab in workbook order.
                sheet = sheets.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, sheets, new object[] { 1 });   // first sheet
                Marshal.ReleaseComObject(sheets);

                // UsedRange spans only the block Excel counts as used, and later Cells lookups are
                // relative to its top-left cell; if the data starts in column B, column 1 here
                // means B.
                usedRange = sheet.GetType().InvokeMember("UsedRange", BindingFlags.GetProperty, null, sheet, null);

                // Combo index 0 gives column 1 and any other index column 2 of the used range.
                int snCol = _cbSheetNumberCol.SelectedIndex == 0 ? 1 : 2;
                int nameCol = _cbSheetNameCol.SelectedIndex == 0 ? 1 : 2;

                // Read row count from UsedRange
                object rows = usedRange.GetType().InvokeMember("Rows", BindingFlags.GetProperty, null, usedRange, null);
                int rowCount = (int)rows.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, rows, null);
                Marshal.ReleaseComObject(rows);
                // Guard against bogus/huge rowCount
                if (rowCount > 10000) rowCount = 10000;

                // With the header skipped, reading starts at the used range's second row.
                int startRow = _chkSkipHeader.IsChecked == true ? 2 : 1;

                // Preload existing sheets ONCE (fast in-memory checks)
                var existingSheets = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .ToList();

                // Seeded with every existing sheet number, and each accepted row adds its own, so
                // Add returning false catches both project duplicates and repeats earlier in the
                // spreadsheet.
                var existingNumbers = existingSheets
                    .Select(vs => vs.SheetNumber)
                    .Where(s => !String.IsNullOrWhiteSpace(s))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Holds project names only; this set is not extended as sheets are created.
                var existingNames = existingSheets
                    .Select(vs => vs.Name)
                    .Where(s => !String.IsNullOrWhiteSpace(s))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Track names we create in this run
                var createdNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Counts blank rows in a row; any row with at least one value resets it.
                int consecutiveEmpty = 0;

                for (int r = startRow; r <= rowCount; r++)
                {
                    // Cells(r, c) on the used range, counted from its top-left cell, not from A1.
                    object cellSN = usedRange.GetType().InvokeMember("Cells", BindingFlags.GetProperty, null, usedRange, new object[] { r, snCol });
                    object cellNM = usedRange.GetType().InvokeMember("Cells", BindingFlags.GetProperty, null, usedRange, new object[] { r, nameCol });

                    // Text returns the value as Excel displays it, so formatting such as leading
                    // zeros shown in the cell carries into the sheet number.
                    string sheetNumber = Convert.ToString(cellSN.GetType().InvokeMember("Text", BindingFlags.GetProperty, null, cellSN, null))?.Trim();
                    string sheetName = Convert.ToString(cellNM.GetType().InvokeMember("Text", BindingFlags.GetProperty, null, cellNM, null))?.Trim();

                    // release cell COMs
                    if (cellSN != null) Marshal.ReleaseComObject(cellSN);
                    if (cellNM != null) Marshal.ReleaseComObject(cellNM);

                    // If both empty, treat as "stop soon" to avoid scanning to a million rows in edge cases.
                    if (string.IsNullOrWhiteSpace(sheetNumber) && string.IsNullOrWhiteSpace(sheetName))
                    {
                        // Example: 20 blank rows in a row stop the loop after adding all 20 to
                        // EmptyOrInvalidRows, while 3 blank rows between data rows add 3 and the
                        // scan continues.
                        consecutiveEmpty++;
                        result.EmptyOrInvalidRows++;
                        if (consecutiveEmpty >= 20)
                        {
                            break;
                        }
                        continue;
                    }
                    else
                    {
                        consecutiveEmpty = 0;
                    }

                    // Reached only when at least one value is present, so this branch counts
                    // half-filled rows.
                    if (string.IsNullOrWhiteSpace(sheetNumber) || string.IsNullOrWhiteSpace(sheetName))
                    {
                        result.EmptyOrInvalidRows++;
                        continue;
                    }

                    // Project and same-Excel duplicate numbers
                    if (!existingNumbers.Add(sheetNumber))
                    {
                        result.DuplicateNumbers.Add(sheetNumber);
                        continue;
                    }

                    // Project duplicate names; the row's number, reserved above, is freed again.
                    if (existingNames.Contains(sheetName))
                    {
                        result.DuplicateNames.Add(sheetName);
                        existingNumbers.Remove(sheetNumber);
                        continue;
                    }

                    createdNames.Add(sheetName);

                    // Creates the sheet with an instance of the chosen title block, then assigns
                    // the number and name that passed the checks above.
                    var vs = ViewSheet.Create(doc, titleBlockTypeId);
                    vs.SheetNumber = sheetNumber;
                    vs.Name = sheetName;

                    result.CreatedCount++;
                }

                return result;
            }
            finally
            {
                // Release COM references ASAP
                if (usedRange != null) Marshal.ReleaseComObject(usedRange);
                if (sheet != null) Marshal.ReleaseComObject(sheet);
                // The workbook is closed with SaveChanges false before Excel quits, and each
                // reference is released after its last call.
                if (workbook != null)
                {
                    // Close workbook
                    workbook.GetType().InvokeMember("Close", BindingFlags.InvokeMethod, null, workbook, new object[] { false });
                    Marshal.ReleaseComObject(workbook);
                }
                // Quit ends the hidden Excel instance started above, and it runs even when reading
                // failed part way.
                if (excelApp != null)
                {
                    excelApp.GetType().InvokeMember("Quit", BindingFlags.InvokeMethod, null, excelApp, null);
                    Marshal.ReleaseComObject(excelApp);
                }
            }
        }
    }
}
