/*
 * A modal WPF window for numbering rooms along a picked path, built in code. The caller reopens it
 * after each pick, passing back the spline state, the room count and the last prefix, seed and
 * reverse values so the form keeps its contents. Every exit sets Action: SelectSpline and
 * SelectRooms close with DialogResult true, so the caller can pick in the model. Ok closes with
 * true only after the seed check passes, and Cancel closes with false. Prefix, Seed and Reverse
 * read the controls directly after closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorsaNix.UI
{
    public class RoomsNumberDialog : Window
    {
        // UI
        private TextBox _tbPrefix;
        private TextBox _tbSeed;
        private CheckBox _cbReverse;
        private TextBlock _txtSplineStatus;
        private TextBlock _txtRoomsStatus;

        // Programmatic (expected by command)
        public string Prefix { get { return _tbPrefix == null ? null : _tbPrefix.Text; } }
        /// <summary>
        /// Returns null only if the control was never built; after the constructor it always
        /// returns the text box content.
        /// </summary>
        public string Seed { get { return _tbSeed == null ? null : _tbSeed.Text; } }
        /// <summary>
        /// IsChecked is a nullable bool; GetValueOrDefault maps the indeterminate state to false.
        /// </summary>
        public bool Reverse { get { return _cbReverse != null && _cbReverse.IsChecked.GetValueOrDefault(); } }

        // Action selected by user
        public RoomsNumberDialogAction Action { get; private set; } = RoomsNumberDialogAction.None;

        // Constructor used by the command
        public RoomsNumberDialog(bool splineSelected, int roomsCount, string prefix, string seed, bool reverse)
        {
            // Window basics
            Title = "Auto Number Rooms by Spline";
            // Fixed 480 by 310 size with no resizing, sized to the seven form rows plus the button
            // bar.
            Width = 480;
            Height = 310;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            // Root
            DockPanel root = new DockPanel();
            Content = root;

            // Bottom buttons
            StackPanel btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };
            Button ok = new Button { Content = "OK", MinWidth = 90, Margin = new Thickness(5) };
            Button cancel = new Button { Content = "Cancel", MinWidth = 90, Margin = new Thickness(5) };

            // OK goes through BtnOk_Click so the seed check runs before the dialog can close.
            ok.Click += BtnOk_Click;
            // Closing from the title bar instead leaves Action at None with a false dialog result.
            cancel.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                Action = RoomsNumberDialogAction.Cancel;
                DialogResult = false;
                Close();
            });

            btnPanel.Children.Add(ok);
            btnPanel.Children.Add(cancel);
            DockPanel.SetDock(btnPanel, Dock.Bottom);
            root.Children.Add(btnPanel);

            // Form grid
            Grid grid = new Grid { Margin = new Thickness(12) };
            // Seven auto-height rows: spline, rooms, prefix, seed, reverse, a spacer and the
            // examples line.
            for (int i = 0; i < 7; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Row 0: Select Spline
            Button btnSpline = new Button
            {
                Content = "Select Spline",
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 130
            };
            // A pick request closes with DialogResult true, so the caller must branch on Action
            // rather than on ShowDialog's result alone.
            btnSpline.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                Action = RoomsNumberDialogAction.SelectSpline;
                DialogResult = true;
                Close();
            });

            // Only reflects the flag passed in; this dialog never inspects the spline itself.
            _txtSplineStatus = new TextBlock
            {
                Text = splineSelected
                    ? "Spline selected (this defines the numbering path & direction)"
                    : "No spline selected (this defines the numbering path & direction)",
                Margin = new Thickness(0, 4, 0, 8),
                TextWrapping = TextWrapping.Wrap
            };

            Grid.SetRow(btnSpline, 0); Grid.SetColumn(btnSpline, 0);
            Grid.SetRow(_txtSplineStatus, 0); Grid.SetColumn(_txtSplineStatus, 1);
            grid.Children.Add(btnSpline);
            grid.Children.Add(_txtSplineStatus);

            // Row 1: Select Rooms
            Button btnRooms = new Button
            {
                Content = "Select Rooms",
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 130
            };
            btnRooms.Click += new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
            {
                Action = RoomsNumberDialogAction.SelectRooms;
                DialogResult = true;
                Close();
            });

            _txtRoomsStatus = new TextBlock
            {
                Text = (roomsCount > 0) ? (roomsCount + " room(s) selected") : "No rooms selected",
                Margin = new Thickness(0, 4, 0, 8)
            };

            Grid.SetRow(btnRooms, 1); Grid.SetColumn(btnRooms, 0);
            Grid.SetRow(_txtRoomsStatus, 1); Grid.SetColumn(_txtRoomsStatus, 1);
            grid.Children.Add(btnRooms);
            grid.Children.Add(_txtRoomsStatus);

            // Row 2: Prefix
            Label lblPrefix = new Label { Content = "Prefix:", Margin = new Thickness(0, 0, 8, 8) };
            _tbPrefix = new TextBox
            {
                Margin = new Thickness(0, 0, 0, 8),
                Text = (prefix == null) ? "" : prefix
            };
            Grid.SetRow(lblPrefix, 2); Grid.SetColumn(lblPrefix, 0);
            Grid.SetRow(_tbPrefix, 2); Grid.SetColumn(_tbPrefix, 1);
            grid.Children.Add(lblPrefix);
            grid.Children.Add(_tbPrefix);

            // Row 3: Seed (REQUIRED)
            Label lblSeed = new Label { Content = "Seed:", Margin = new Thickness(0, 0, 8, 8) };
            _tbSeed = new TextBox
            {
                Margin = new Thickness(0, 0, 0, 8),
                Text = string.IsNullOrEmpty(seed) ? "1" : seed
            };
            Grid.SetRow(lblSeed, 3); Grid.SetColumn(lblSeed, 0);
            Grid.SetRow(_tbSeed, 3); Grid.SetColumn(_tbSeed, 1);
            grid.Children.Add(lblSeed);
            grid.Children.Add(_tbSeed);

            // Row 4: Reverse
            _cbReverse = new CheckBox
            {
                Content = "Reverse numbering direction",
                Margin = new Thickness(0, 6, 0, 4),
                IsChecked = reverse
            };
            // Placed in the input column only, lined up under the text boxes, with no label.
            Grid.SetRow(_cbReverse, 4); Grid.SetColumn(_cbReverse, 1);
            grid.Children.Add(_cbReverse);

            // Row 5 spacer
            Grid.SetRow(new TextBlock(), 5);

            TextBlock exampleBlock = new TextBlock
            {
                Text = "Seed examples: 1, 001, A, aa",
                Margin = new Thickness(0, 4, 0, 0),
                FontSize = 11,
                Foreground = Brushes.DimGray,
                FontStyle = FontStyles.Italic,
                TextWrapping = TextWrapping.Wrap
            };
            // Row 6 spans both columns so the italic hint runs under the labels as well.
            Grid.SetRow(exampleBlock, 6);
            Grid.SetColumnSpan(exampleBlock, 2);
            grid.Children.Add(exampleBlock);

            // Add grid to root
            root.Children.Add(grid);
        }

        // OK click with minimal validation
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Seed is required
            if (string.IsNullOrWhiteSpace(_tbSeed.Text))
            {
                // Passing this window as owner keeps the message box on top of the modal dialog.
                MessageBox.Show(this, "Seed is required (examples: 1, 001, A, aa).", "Rooms Numbering",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Returning without setting DialogResult keeps the dialog open so the user can
                // correct the seed.
                return;
            }

            // Whitespace-only seeds never reach here; the prefix is not checked and may be empty.
            Action = RoomsNumberDialogAction.Ok;
            DialogResult = true;
            Close();
        }
    }
}
