/*
 * Outcomes two dialogs return, including requests to select a spline, rooms, columns or grids.
 */
namespace TorsaNix.UI
{
    public enum RoomsNumberDialogAction
    {
        None,
        Ok,
        SelectSpline,
        SelectRooms,
        Cancel
    }

    public enum DimGridsToColumnResultKind
    {
        None,
        Ok,
        SelectColumnsGrids,
        Cancel
    }
}
