/*
 * Sets the sort order: ascending or descending midpoint X or Y.
 */
namespace TorsaNix.UI
{
    public enum GridNumberDirection
    {
        LeftToRight,
        RightToLeft,
        BottomToTop,
        TopToBottom
    }
}
