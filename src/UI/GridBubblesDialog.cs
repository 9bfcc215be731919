/*
 * A modal WPF window, built in code, for showing, hiding or toggling grid bubbles. The caller
 * reopens it after each pick with the picked count and the last action. Select Grids, OK and
 * Cancel set Result and close; closing from the title bar leaves Result at None.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorsaNix.UI
{
    public enum GridBubbleAction
    {
        Show,
        Hide,
        Toggle
    }

    public class GridBubblesDialog : ToolDialog
    {
        private readonly RadioButton _rbShow;
        private readonly RadioButton _rbHide;

        public GridBubblesDialogResult Result { get; private set; } = GridBubblesDialogResult.None;

        public GridBubbleAction Action =>
            _rbShow.IsChecked == true ? GridBubbleAction.Show
            : _rbHide.IsChecked == true ? GridBubbleAction.Hide
            : GridBubbleAction.Toggle;

        public GridBubblesDialog(int pickedCount, GridBubbleAction action) : base("Auto Grid Bubbles", 380, 230)
        {
            var stack = new StackPanel { Margin = new Thickness(12) };
            _rbShow = new RadioButton { Content = "Show bubbles at both ends", IsChecked = action == GridBubbleAction.Show, Margin = new Thickness(0, 0, 0, 6) };
            _rbHide = new RadioButton { Content = "Hide bubbles at both ends", IsChecked = action == GridBubbleAction.Hide, Margin = new Thickness(0, 0, 0, 6) };
            var rbToggle = new RadioButton { Content = "Toggle bubbles at both ends", IsChecked = action == GridBubbleAction.Toggle, Margin = new Thickness(0, 0, 0, 12) };
            stack.Children.Add(_rbShow);
            stack.Children.Add(_rbHide);
            stack.Children.Add(rbToggle);

            // The pick closes the dialog so the caller can pick in the model, then reopens it.
            var panelSel = new StackPanel { Orientation = Orientation.Horizontal };
            var btnPick = new Button { Content = "Select Grids", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
            btnPick.Click += (s, e) => Finish(GridBubblesDialogResult.Pick);
            panelSel.Children.Add(btnPick);
            panelSel.Children.Add(new TextBlock
            {
                Text = pickedCount > 0 ? "Selected Grids: " + pickedCount : "No grids picked (selection, else all grids in view)",
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(panelSel);
            Root.Children.Add(stack);
        }

        protected override void OnOk() => Finish(GridBubblesDialogResult.Ok);

        protected override void OnCancel() => Finish(GridBubblesDialogResult.Cancel);

        private void Finish(GridBubblesDialogResult result)
        {
            Result = result;
            DialogResult = result != GridBubblesDialogResult.Cancel;
            Close();
        }
    }
}
