/*
 * Collects a license key in a small modal dialog built in code. The caller opens it with
 * ShowDialog and reads EnteredKey only when the result is true. Activation itself happens outside
 * this window, using that string. The buy button opens the product page and leaves the dialog
 * open, so the user can come back and enter a key.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace TorsaNix.UI
{
    public class ActivationWindow : Window
    {
        /// <summary>
        /// Stays null unless Activate is clicked. It is then the box text trimmed, which can be
        /// empty because nothing here validates it.
        /// </summary>
        public string EnteredKey { get; private set; }

        // ✅ WPF-only constructor (no Revit API calls here)
        public ActivationWindow()
        {
            Title = "TorsaNix — Activation";
            Width = 460;
            Height = 200;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = System.Windows.Media.Brushes.White;

            var stack = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(20),
                Orientation = System.Windows.Controls.Orientation.Vertical
            };

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "Enter your license key:",
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 10),
                Foreground = System.Windows.Media.Brushes.Black
            };

            var box = new System.Windows.Controls.TextBox
            {
                FontSize = 14,
                Height = 28,
                Margin = new Thickness(0, 0, 0, 15)
            };

            var buttonsPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var activate = new System.Windows.Controls.Button
            {
                Content = "Activate",
                Width = 90,
                Height = 30,
                Margin = new Thickness(0, 0, 10, 0),
                Background = System.Windows.Media.Brushes.LightSteelBlue,
                BorderBrush = System.Windows.Media.Brushes.SteelBlue
            };
            activate.Click += (s, e) =>
            {
                // Trim removes spaces picked up when pasting; an empty box yields an empty string,
                // not null.
                EnteredKey = box.Text.Trim();
                // This makes ShowDialog return true. WPF allows setting DialogResult only on a
                // window opened with ShowDialog and throws otherwise.
                DialogResult = true;
                Close();
            };

            var buyButton = new System.Windows.Controls.Button
            {
                Content = "Buy License",
                Width = 100,
                Height = 30,
                Margin = new Thickness(0, 0, 10, 0),
                Background = System.Windows.Media.Brushes.WhiteSmoke,
                BorderBrush = System.Windows.Media.Brushes.Gray
            };
            buyButton.Click += (s, e) =>
            {
                try
                {
                    // A browser failure is caught and the address is shown instead, so the
                    // activation dialog stays usable.
                    Process.Start("https://www.vendor.example/torsanix-smart-revit-tool/");
                }
                catch
                {
                    MessageBox.Show(
                        "Cannot open: https://www.vendor.example/torsanix-smart-revit-tool/",
                        "TorsaNix — Activation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            };

            var cancelButton = new System.Windows.Controls.Button
            {
                Content = "Cancel",
                Width = 90,
                Height = 30,
                Background = System.Windows.Media.Brushes.WhiteSmoke,
                BorderBrush = System.Windows.Media.Brushes.Gray
            };
            cancelButton.Click += (s, e) =>
            {
                // Returns false from ShowDialog, the same result as closing with the title bar, so
                // callers can treat both as a cancel and ignore EnteredKey.
                DialogResult = false;
                Close();
            };

            // Activate comes first in the right-aligned row, with Cancel at the far right.
            buttonsPanel.Children.Add(activate);
            buttonsPanel.Children.Add(buyButton);
            buttonsPanel.Children.Add(cancelButton);

            stack.Children.Add(label);
            stack.Children.Add(box);
            stack.Children.Add(buttonsPanel);

            Content = stack;
        }
    }
}
