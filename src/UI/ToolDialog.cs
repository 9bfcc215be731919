/*
 * Base of the tool dialogs added with their commands: a fixed-size modal window, built in code,
 * with OK and Cancel at the bottom right. A subclass adds its form to Root after the base
 * constructor has docked the buttons, so the form fills the rest. OK and Cancel close with
 * DialogResult true and false unless a subclass overrides OnOk or OnCancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorsaNix.UI
{
    public abstract class ToolDialog : Window
    {
        protected DockPanel Root { get; } = new DockPanel();

        protected ToolDialog(string title, double width, double height)
        {
            Title = title;
            Width = width; Height = height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Content = Root;

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };
            var ok = new Button { Content = "OK", MinWidth = 90, Margin = new Thickness(5, 0, 0, 0) };
            var cancel = new Button { Content = "Cancel", MinWidth = 90, Margin = new Thickness(5, 0, 0, 0) };
            ok.Click += (s, e) => OnOk();
            cancel.Click += (s, e) => OnCancel();
            DockPanel.SetDock(btnPanel, Dock.Bottom);
            btnPanel.Children.Add(ok);
            btnPanel.Children.Add(cancel);
            Root.Children.Add(btnPanel);
        }

        protected virtual void OnOk()
        {
            DialogResult = true;
            Close();
        }

        protected virtual void OnCancel()
        {
            DialogResult = false;
            Close();
        }
    }
}
