/*
 * Builds a modal WPF dialog in code for choosing two Revit colours, each through a hex text box, a
 * panel of preset swatch buttons and a preview border. Swatch clicks, typing and Reset Defaults
 * all go through SetColor, which stores the colour in ResultColor1 or ResultColor2, repaints the
 * matching preview and, except while typing, rewrites the hex box. The isFirst flag passed to
 * every helper selects which of the two colour slots it works on. The result properties change
 * live as the user edits and are not rolled back on Cancel, so DialogResult tells the caller
 * whether to take them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = Autodesk.Revit.DB.Color;

namespace TorsaNix.UI
{
    public class ClashSettingsWindow : Window
    {
        /// <summary>
        /// Holds a Revit colour, not a WPF one; the preview brushes are rebuilt from its Red, Green
        /// and Blue bytes each time it changes.
        /// </summary>
        public Color ResultColor1 { get; private set; }
        public Color ResultColor2 { get; private set; }

        private readonly Border _preview1;   // shows currently selected Color1
        private readonly Border _preview2;   // shows currently selected Color2
        private readonly TextBox _hex1;
        private readonly TextBox _hex2;

        public ClashSettingsWindow(Color current1, Color current2)
        {
            Title = "ClashDetection — Settings";
            Width = 520;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            // initialize current
            ResultColor1 = current1;
            ResultColor2 = current2;

            // Root stack
            var root = new StackPanel { Margin = new Thickness(12) };

            // ================================
            // Color 1 block
            // ================================
            root.Children.Add(new TextBlock { Text = "Clash Color 1", FontWeight = FontWeights.SemiBold });

            var row1 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 12) };
            _preview1 = new Border
            {
                Width = 80,
                Height = 28,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0)
            };
            _hex1 = MakeHexBox();
            // Text is set before the TextChanged handler is attached, so this assignment does not
            // run TryApplyHex; the preview is painted explicitly at the end of the constructor
            // instead.
            _hex1.Text = ToHex(ResultColor1);
            // Every keystroke re-parses the whole box, and any text that is not six hex digits
            // maps to (255, 0, 0) through FromHex until the entry is complete.
            _hex1.TextChanged += (s, e) => TryApplyHex(_hex1, true);

            row1.Children.Add(_preview1);
            var rightSide1 = new StackPanel();
            rightSide1.Children.Add(_hex1);
            rightSide1.Children.Add(MakeSwatchPanel(isFirst: true));
            row1.Children.Add(rightSide1);

            root.Children.Add(row1);

            // ================================
            // Color 2 block
            // ================================
            root.Children.Add(new TextBlock { Text = "Clash Color 2", FontWeight = FontWeights.SemiBold });

            var row2 = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 12) };
            _preview2 = new Border
            {
                Width = 80,
                Height = 28,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0)
            };
            _hex2 = MakeHexBox();
            _hex2.Text = ToHex(ResultColor2);
            _hex2.TextChanged += (s, e) => TryApplyHex(_hex2, false);

            row2.Children.Add(_preview2);
            var rightSide2 = new StackPanel();
            rightSide2.Children.Add(_hex2);
            rightSide2.Children.Add(MakeSwatchPanel(isFirst: false));
            row2.Children.Add(rightSide2);

            root.Children.Add(row2);

            // ================================
            // Buttons
            // ================================
            var buttons = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var btnDefaults = new Button { Content = "Reset Defaults", Margin = new Thickness(0, 0, 8, 0), Width = 120 };
            var btnOk = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 0, 8, 0) };
            var btnCancel = new Button { Content = "Cancel", Width = 80 };

            // updateHex is true, so both text boxes show the new values; their TextChanged
            // handlers then re-apply the same colours once.
            btnDefaults.Click += (s, e) =>
            {
                // Defaults: red + blue
                SetColor(isFirst: true, c: new Color(255, 0, 0), updateHex: true);
                SetColor(isFirst: false, c: new Color(0, 0, 255), updateHex: true);
            };
            btnOk.Click += (s, e) => { DialogResult = true; Close(); };
            btnCancel.Click += (s, e) => { DialogResult = false; Close(); };

            buttons.Children.Add(btnDefaults);
            buttons.Children.Add(btnOk);
            buttons.Children.Add(btnCancel);

            root.Children.Add(new Separator { Margin = new Thickness(0, 6, 0, 6) });
            root.Children.Add(buttons);

            Content = root;

            // Initialize previews after controls exist
            UpdatePreview(isFirst: true);
            UpdatePreview(isFirst: false);
        }

        // ================================
        // UI Helpers
        // ================================
        private static TextBox MakeHexBox()
        {
            return new TextBox
            {
                Width = 140,
                Margin = new Thickness(0, 0, 0, 6),
                ToolTip = "HEX color (#RRGGBB)"
            };
        }

        /// <summary>
        /// Builds one small button per preset, each painted with its own colour; isFirst is
        /// captured so a click changes only the slot this panel belongs to.
        /// </summary>
        private WrapPanel MakeSwatchPanel(bool isFirst)
        {
            var panel = new WrapPanel
            {
                ItemWidth = 26,
                ItemHeight = 22,
                Margin = new Thickness(0, 0, 0, 6)
            };

            // Common swatches
            string[] swatches = new[]
            {
                "#FF0000","#00FF00","#0000FF","#FFFF00","#FF00FF","#00FFFF","#FFFFFF","#808080","#000000",
                "#8B0000","#006400","#00008B","#FFA500","#800080","#008080","#F4A460","#FFD700","#2E8B57","#1E90FF","#87CEEB",
                "#A52A2A"
            };

            foreach (var hex in swatches)
            {
                // col is declared inside the loop, so each click handler captures its own swatch
                // colour rather than the last one in the list.
                var col = FromHex(hex);
                var btn = new Button
                {
                    Width = 24,
                    Height = 20,
                    Margin = new Thickness(2),
                    BorderThickness = new Thickness(1),
                    BorderBrush = Brushes.Gray,
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(col.Red, col.Green, col.Blue)),
                    ToolTip = hex
                };
                btn.Click += (s, e) =>
                {
                    SetColor(isFirst, col, updateHex: true);
                };
                panel.Children.Add(btn);
            }

            return panel;
        }

        // ================================
        // Color <-> Hex conversions
        // ================================
        private static string ToHex(Color c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

        /// <summary>
        /// Trims, drops one leading '#', and needs exactly six characters; null, empty, wrong
        /// length or non-hex text all return (255, 0, 0). Example: " #0a10ff " becomes "0a10ff" and
        /// parses to (10, 16, 255), with letter case ignored.
        /// </summary>
        private static Color FromHex(string hex)
        {
            hex = (hex ?? "").Trim();
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            if (hex.Length != 6) return new Color(255, 0, 0);

            // Each two-character pair is parsed separately into one byte, so any valid pair fits
            // the 0 to 255 range.
            try
            {
                byte r = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                byte g = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                byte b = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                return new Color(r, g, b);
            }
            catch
            {
                return new Color(255, 0, 0);
            }
        }

        private void TryApplyHex(TextBox tb, bool isFirst)
        {
            // Accept "#RRGGBB" or "RRGGBB"
            var c = FromHex(tb.Text);
            // With true, each keystroke would replace the partial entry, for example "#0A" would
            // be overwritten by "#FF0000" and the caret moved.
            SetColor(isFirst, c, updateHex: false); // don't rewrite textbox while typing
        }

        /// <summary>
        /// Single path for changing a colour: store it, repaint the preview, then optionally sync
        /// the text box. When updateHex is true the new Text raises TextChanged, which calls back
        /// here with updateHex false and re-applies the same colour, so the round trip stops after
        /// one pass.
        /// </summary>
        private void SetColor(bool isFirst, Color c, bool updateHex = true)
        {
            if (isFirst)
            {
                ResultColor1 = c;
                UpdatePreview(true);
                if (updateHex) _hex1.Text = ToHex(c);
            }
            else
            {
                ResultColor2 = c;
                UpdatePreview(false);
                if (updateHex) _hex2.Text = ToHex(c);
            }
        }

        /// <summary>
        /// Reads the result property, so SetColor must store the colour before calling this; a new
        /// brush is created on every call.
        /// </summary>
        private void UpdatePreview(bool isFirst)
        {
            if (isFirst)
            {
                _preview1.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(ResultColor1.Red, ResultColor1.Green, ResultColor1.Blue));
            }
            else
            {
                _preview2.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(ResultColor2.Red, ResultColor2.Green, ResultColor2.Blue));
            }
        }
    }
}
