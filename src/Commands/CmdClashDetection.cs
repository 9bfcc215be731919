/*
 * Opens the clash detection window for the active document. The window raises ExternalEvents to
 * work in the model, so it is shown modeless and the command returns at once.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.UI;

namespace TorsaNix
{
    [Transaction(TransactionMode.Manual)]
    public class CmdClashDetection : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new ClashDetectionDialog(commandData.Application).Show();
            return Result.Succeeded;
        }
    }
}
