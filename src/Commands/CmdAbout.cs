/*
 * Shows the product name, this assembly's version and the credits in one TaskDialog.
 */
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TorsaNix.Commands
{
    /// <summary>
    /// ReadOnly mode means the command opens no transaction; it only reads this assembly's version
    /// and shows a dialog.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdAbout : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var td = new TaskDialog("About TorsaNix")
            {
                MainInstruction = "TorsaNix",
                MainContent = "Version " + version + "\n\nCredits: the TorsaNix team, https://www.vendor.example/torsanix-smart-revit-tool/"
            };
            // Show blocks until the dialog closes, and the command returns Succeeded however it is
            // dismissed.
            td.Show();
            return Result.Succeeded;
        }
    }
}
