/*
 * A modal WPF window, built entirely in code, that collects a prefix, a seed and a numbering
 * direction for renaming grids. The caller passes in a snapshot of the current selection, and that
 * snapshot decides once, at construction, whether the input fields are enabled or a red prompt is
 * shown. The dialog can close in three ways. OK and Select Grids both set DialogResult to true,
 * and Cancel sets it to false. The caller can tell a pick request from a confirmation only through
 * RequestPickGrids. Prefix, Seed and Direction read the controls directly, so they stay readable
 * after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Grid = System.Windows.Controls.Grid;

namespace TorsaNix.UI
{
    public class NumberGridDialog : Window
    {
        // External selection snapshot (nullable)
        private readonly IList<ElementId> _externalSelection;

        // UI controls
        private TextBox _tbPrefix;
        private TextBox _tbSeed;
        private ComboBox _cbDirection;
        private TextBlock _lblSelectionInfo;
        private TextBlock _txtSelectFirst;

        /// <summary>
        /// Returns the raw text, neither trimmed nor checked, so an empty prefix is passed through
        /// as is.
        /// </summary>
        public string Prefix { get { return _tbPrefix.Text; } }
        /// <summary>
        /// Starts as "1" and is not validated here; the example row under the form lists the seed
        /// formats it is meant to accept.
        /// </summary>
        public string Seed { get { return _tbSeed.Text; } }
        public GridNumberDirection Direction
        {
            get
            {
                // The constructor selects the Left → Right item and every item carries a direction
                // tag, so the fallback only applies if the selection is cleared.
                var item = _cbDirection.SelectedItem as ComboBoxItem;
                return (item != null && item.Tag is GridNumberDirection)
                    ? (GridNumberDirection)item.Tag
                    : GridNumberDirection.LeftToRight;
            }
        }
        /// <summary>
        /// Set to true only by the Select Grids button. Both OK and Cancel reset it to false, so a
        /// true value always means the user asked to pick grids.
        /// </summary>
        public bool RequestPickGrids { get; private set; }

        // Constructor accepts the current selection
        public NumberGridDialog(IList<ElementId> currentSelection)
        {
            // Store the selection for internal use (not exposed)
            _externalSelection = currentSelection ?? new List<ElementId>();

            Title = "Number Grid";
            Width = 500; Height = 270;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            var root = new DockPanel();
            this.Content = root;

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };
            var ok = new Button { Content = "OK", MinWidth = 90, Margin = new Thickness(5, 0, 0, 0) };
            var cancel = new Button { Content = "Cancel", MinWidth = 90, Margin = new Thickness(5, 0, 0, 0) };

            // Setting DialogResult on a window opened with Show rather than ShowDialog throws
            // InvalidOperationException, so this dialog must be shown modally.
            ok.Click += (s, e) => { 
                RequestPickGrids = false; 
                DialogResult = true; 
                Close(); 
            };
            cancel.Click += (s, e) => { 
                RequestPickGrids = false; 
                DialogResult = false; 
                Close(); 
            };

            // The bottom-docked button panel is added before the form grid, so the grid, as the
            // DockPanel's last child, fills the remaining space.
            DockPanel.SetDock(btnPanel, Dock.Bottom);
            btnPanel.Children.Add(ok);
            btnPanel.Children.Add(cancel);
            root.Children.Add(btnPanel);

            // There are six auto-height rows, a fixed 140-pixel label column and a star-sized
            // input column that takes the rest of the 500-pixel width.
            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Title/Info row
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Prefix
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Seed
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Direction
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Grid Selection
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Examples

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // "Select Grids first" message (shown when no valid selection)
            _txtSelectFirst = new TextBlock
            {
                Text = "Please select grids first",
                Foreground = new SolidColorBrush(Colors.Red),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0,0,0,10),
                TextWrapping = TextWrapping.Wrap
            };
            // Spans both columns so the warning wraps across the full width of row 0.
            Grid.SetRow(_txtSelectFirst, 0);
            Grid.SetColumn(_txtSelectFirst, 0);
            Grid.SetColumnSpan(_txtSelectFirst, 2);
            grid.Children.Add(_txtSelectFirst);

            // Prefix
            var lblPrefix = new Label { Content = "Prefix:", Margin = new Thickness(0, 0, 8, 8) };
            _tbPrefix = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(lblPrefix, 1); Grid.SetColumn(lblPrefix, 0);
            Grid.SetRow(_tbPrefix, 1); Grid.SetColumn(_tbPrefix, 1);
            grid.Children.Add(lblPrefix);
            grid.Children.Add(_tbPrefix);

            // Seed
            var lblSeed = new Label { Content = "Seed:", Margin = new Thickness(0, 0, 8, 8) };
            _tbSeed = new TextBox { Text = "1", Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(lblSeed, 2); Grid.SetColumn(lblSeed, 0);
            Grid.SetRow(_tbSeed, 2); Grid.SetColumn(_tbSeed, 1);
            grid.Children.Add(lblSeed);
            grid.Children.Add(_tbSeed);

            // Direction
            var lblDir = new Label { Content = "Numbering Direction:", Margin = new Thickness(0, 0, 8, 8) };
            _cbDirection = new ComboBox { MinWidth = 180, Margin = new Thickness(0, 0, 0, 8) };
            var itemL2R = new ComboBoxItem { Content = "Left → Right", Tag = GridNumberDirection.LeftToRight };
            var itemR2L = new ComboBoxItem { Content = "Right → Left", Tag = GridNumberDirection.RightToLeft };
            var itemB2T = new ComboBoxItem { Content = "Bottom → Top", Tag = GridNumberDirection.BottomToTop };
            var itemT2B = new ComboBoxItem { Content = "Top → Bottom", Tag = GridNumberDirection.TopToBottom };
            _cbDirection.Items.Add(itemL2R);
            _cbDirection.Items.Add(itemR2L);
            _cbDirection.Items.Add(itemB2T);
            _cbDirection.Items.Add(itemT2B);
            _cbDirection.SelectedItem = itemL2R;
            Grid.SetRow(lblDir, 3); Grid.SetColumn(lblDir, 0);
            Grid.SetRow(_cbDirection, 3); Grid.SetColumn(_cbDirection, 1);
            grid.Children.Add(lblDir);
            grid.Children.Add(_cbDirection);

            // Grid Selection
            var lblGrids = new Label { Content = "Grids:", Margin = new Thickness(0, 0, 8, 8) };
            var panelSel = new StackPanel { Orientation = Orientation.Horizontal };
            var btnSelectGrids = new Button { Content = "Select Grids", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
            // This does not open a picker itself. It closes the dialog so the caller can run the
            // selection outside the modal window.
            btnSelectGrids.Click += OnSelectGridsClicked;
            _lblSelectionInfo = new TextBlock { Text = "Selected Grids: 0", VerticalAlignment = VerticalAlignment.Center };
            panelSel.Children.Add(btnSelectGrids);
            panelSel.Children.Add(_lblSelectionInfo);
            Grid.SetRow(lblGrids, 4); Grid.SetColumn(lblGrids, 0);
            Grid.SetRow(panelSel, 4); Grid.SetColumn(panelSel, 1);
            grid.Children.Add(lblGrids);
            grid.Children.Add(panelSel);

            // Example preview under the table
            var preview = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 8, 0, 0) };
            var ex = new TextBlock
            {
                Text = "Examples for Seed:   1    001    A    aa",
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 0),
                TextWrapping = TextWrapping.NoWrap
            };
            preview.Children.Add(ex);
            Grid.SetRow(preview, 5); Grid.SetColumn(preview, 1);
            grid.Children.Add(preview);

            root.Children.Add(grid);

            // Initialize with external selection if available
            if (_externalSelection != null && _externalSelection.Count > 0)
            {
                // Counts the ElementIds passed in without checking that they are grids. With no
                // selection, the label keeps its initial "Selected Grids: 0".
                _lblSelectionInfo.Text = string.Format("Selected Grids: {0}", _externalSelection.Count);
            }

            // Set initial form state
            UpdateFormState();
        }

        /// <summary>
        /// Closes with DialogResult true but RequestPickGrids set, so a caller that only checks
        /// ShowDialog's result would treat this like OK.
        /// </summary>
        private void OnSelectGridsClicked(object sender, RoutedEventArgs e)
        {
            RequestPickGrids = true;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Called only from the constructor. The snapshot never changes while the dialog is open,
        /// so the enabled state stays fixed for its lifetime. OK is not disabled by this.
        /// </summary>
        private void UpdateFormState()
        {
            bool hasSelection = (_externalSelection != null && _externalSelection.Count > 0);

            // Enable/disable form fields based on selection
            _tbPrefix.IsEnabled = hasSelection;
            _tbSeed.IsEnabled = hasSelection;
            _cbDirection.IsEnabled = hasSelection;

            // Show/hide message
            _txtSelectFirst.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
