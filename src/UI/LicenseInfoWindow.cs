/*
 * Builds a fixed-size license summary dialog entirely in code, with no XAML. The constructor takes
 * raw license values, turns the two date strings into local-time text and an optional device-count
 * line, and stacks these above a read-only key box and a row of three buttons. Only the delete
 * button reaches beyond the window. It reloads the stored record itself rather than using the
 * constructor's arguments, then asks the license client to release this device. Only after that
 * succeeds does it remove two license files from the user's Documents folder and close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorsaNix.Licensing;

namespace TorsaNix.UI
{
    /// <summary>
    /// Every control is created and wired in the constructor, so any layout change happens there;
    /// the window keeps no fields and no state once it is built.
    /// </summary>
    public class LicenseInfoWindow : Window
    {
        /// <summary>
        /// Nothing here is rejected. Null, empty or unparseable date strings are shown as given,
        /// and a licenseKey of null or empty shows an empty box.
        /// </summary>
        public LicenseInfoWindow(
            string licenseKey,
            string activatedAtUtc,
            string expiresUtc,
            int activationsUsed,
            int activationsMax)
        {
            Title = "TorsaNix — License";
            Width = 480;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = System.Windows.Media.Brushes.White;

            var stack = new StackPanel
            {
                Margin = new Thickness(20),
                Orientation = Orientation.Vertical
            };

            // Header
            var lblHeader = new TextBlock
            {
                Text = "License is active.",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.SteelBlue,
                Margin = new Thickness(0, 0, 0, 15)
            };

            // Format Activated at (Local Time)
            string activatedStringLocal;
            // TryParse uses the current culture. A string with no zone comes back Unspecified and
            // is taken to be UTC. A string with an offset or a trailing Z is already converted to
            // Local by TryParse.
            if (DateTime.TryParse(activatedAtUtc, out var actDt))
            {
                if (actDt.Kind == DateTimeKind.Unspecified)
                    actDt = DateTime.SpecifyKind(actDt, DateTimeKind.Utc);
                // For a UTC value, ToUniversalTime changes nothing and ToLocalTime applies the
                // machine's offset, so 14:30 UTC shows as 16:30 on a UTC+2 machine. A value that
                // is already Local goes to UTC and back and keeps the same time.
                var inLocal = actDt.ToUniversalTime().ToLocalTime();
                // The same instant fills both placeholders, giving the date and the 24-hour time
                // with a bar between them.
                activatedStringLocal = string.Format("{0:yyyy-MM-dd}   |   {1:HH:mm}", inLocal, inLocal);
            }
            else
            {
                // Unparseable text is shown unchanged so the user still sees what was stored; null
                // leaves the caption with nothing after it.
                activatedStringLocal = activatedAtUtc;
            }

            // Format Expires at (Local Time)
            string expiresStringLocal;
            // Null or empty is tested before parsing, so a license without an end date never falls
            // through to the raw-text branch.
            if (string.IsNullOrEmpty(expiresUtc))
            {
                expiresStringLocal = "No expiry";
            }
            else if (DateTime.TryParse(expiresUtc, out var expDt))
            {
                if (expDt.Kind == DateTimeKind.Unspecified)
                    expDt = DateTime.SpecifyKind(expDt, DateTimeKind.Utc);
                // Same conversion as the activation date: a value with no zone is read as UTC and
                // then shown in machine-local time.
                var inLocal = expDt.ToUniversalTime().ToLocalTime();
                expiresStringLocal = string.Format("{0:yyyy-MM-dd}   |   {1:HH:mm}", inLocal, inLocal);
            }
            else
            {
                expiresStringLocal = expiresUtc;
            }

            // Device usage line (e.g., "Devices activated: 2 of 3 allowed.")
            string deviceLine = null;
            // A max of zero or less leaves deviceLine null, and the body then shows only the two
            // date lines. For example, used 0 with max 3 displays "1 of 3".
            if (activationsMax > 0)
            {
                // Safety: show at least 1 (current device) so UI is never confusing
                if (activationsUsed < 1) activationsUsed = 1;
                deviceLine = string.Format("Devices activated: {0} of {1} allowed.", activationsUsed, activationsMax);
            }

            // Body lines (activated / expires) + optional device line
            var lblLines = new TextBlock
            {
                FontSize = 14,
                Foreground = System.Windows.Media.Brushes.Black,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 15),
                Text =
                    "Activated at (Local Time): " + activatedStringLocal + "\n" +
                    "Expires at (Local Time):   " + expiresStringLocal + "\n" +
                    (deviceLine != null ? deviceLine : "")
            };

            // Heading for license key
            var lblKeyHeading = new TextBlock
            {
                Text = "License key:",
                FontSize = 13,
                Margin = new Thickness(0, 5, 0, 5)
            };

            // Read-only textbox showing the actual key
            var txtKey = new TextBox
            {
                Text = string.IsNullOrEmpty(licenseKey) ? "" : licenseKey,
                FontSize = 13,
                Height = 26,
                IsReadOnly = true,
                Margin = new Thickness(0, 0, 0, 10),
                Background = System.Windows.Media.Brushes.WhiteSmoke,
                BorderBrush = System.Windows.Media.Brushes.LightGray
            };

            // Buttons: Visit Website, Delete License, Close
            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };

            var btnVisit = new Button
            {
                Content = "Visit our Website",
                Width = 150,
                Height = 32,
                Margin = new Thickness(0, 0, 10, 0),
                Background = System.Windows.Media.Brushes.WhiteSmoke,
                BorderBrush = System.Windows.Media.Brushes.Gray,
                Foreground = System.Windows.Media.Brushes.DarkBlue
            };
            // On .NET Framework, Process.Start with a web address opens the default browser. Any
            // failure is swallowed and the address is shown so the user can reach it by hand.
            btnVisit.Click += (s, e) =>
            {
                try
                {
                    Process.Start("https://www.vendor.example/torsanix-smart-revit-tool/");
                }
                catch
                {
                    MessageBox.Show(
                        "Could not open the website:\nhttps://www.vendor.example/torsanix-smart-revit-tool/",
                        "TorsaNix — License",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            };

            var btnDelete = new Button
            {
                Content = "Delete License",
                Width = 130,
                Height = 32,
                Margin = new Thickness(0, 0, 10, 0),
                Background = System.Windows.Media.Brushes.IndianRed,
                Foreground = System.Windows.Media.Brushes.White,
                BorderBrush = System.Windows.Media.Brushes.DarkRed
            };

            // The handler works from what is stored on disk, not from the licenseKey passed to the
            // constructor, so the two can differ.
            btnDelete.Click += (s, e) =>
            {
                try
                {
                    // Load stored record
                    var record = LicenseStorage.Load();
                    // A missing record or an empty key stops here, before any network call or file
                    // change.
                    if (record == null || string.IsNullOrEmpty(record.Key))
                    {
                        MessageBox.Show("No license key was found on this machine.",
                                        "TorsaNix — License",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                        return;
                    }

                    // Tell server to deactivate THIS device (returns friendly message)
                    string msg;
                    // The server call comes first, so the local files are removed only after the
                    // server confirms the release. When it fails, both files stay in place.
                    bool ok = LicenseClient.DeactivateOnline(record.Key, record.ActivationToken, out msg);

                    if (!ok)
                    {
                        // msg may be null on failure, so a generic text stands in for it.
                        MessageBox.Show("Could not remove the license on the server.\n\n" + (msg ?? "Unknown error."),
                                        "TorsaNix — License",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                        return;
                    }

                    // Clean local machine files after successful server deactivation
                    string jsonPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "TorsaNix.License.json");
                    // Both paths are in the user's Personal (Documents) folder and must match
                    // wherever the license is written and read.
                    string cachePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "TorsaNix.LicCache.txt");

                    // The Exists checks mean an already missing file is skipped rather than
                    // treated as an error.
                    if (File.Exists(jsonPath)) File.Delete(jsonPath);
                    if (File.Exists(cachePath)) File.Delete(cachePath);

                    // Show the server message
                    MessageBox.Show(
                        msg ?? "License deleted successfully.",
                        "TorsaNix — License",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // The dialog closes only when every step succeeds; each error path returns or
                    // falls into the catch and leaves it open.
                    Close();
                }
                catch (Exception ex)
                {
                    // Exceptions from loading, from the client call or from a file delete all end
                    // up here. If a delete throws, the server release has already happened.
                    MessageBox.Show("Failed to delete license:\n" + ex.Message,
                                    "TorsaNix — License",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                }
            };

            var btnClose = new Button
            {
                Content = "Close",
                Width = 100,
                Height = 32,
                Background = System.Windows.Media.Brushes.LightSteelBlue,
                BorderBrush = System.Windows.Media.Brushes.SteelBlue
            };
            btnClose.Click += (s, e) => Close();

            // The order of Children sets the left-to-right order within the right-aligned row.
            buttonsPanel.Children.Add(btnVisit);
            buttonsPanel.Children.Add(btnDelete);
            buttonsPanel.Children.Add(btnClose);

            // The order of Children sets the top-to-bottom order in the dialog.
            stack.Children.Add(lblHeader);
            stack.Children.Add(lblLines);
            stack.Children.Add(lblKeyHeading);
            stack.Children.Add(txtKey);
            stack.Children.Add(buttonsPanel);

            Content = stack;
        }
    }
}
