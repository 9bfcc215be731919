/*
 * Outcomes a grid-bubbles dialog returns, including a request to pick.
 */
namespace TorsaNix.UI
{
    public enum GridBubblesDialogResult
    {
        None,
        Pick,
        Ok,
        Cancel
    }
}
