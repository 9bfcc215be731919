/*
 * Shows the stored license in LicenseInfoWindow. Without a valid stored license it asks for
 * activation first; a failed or cancelled activation ends the command with its error as the message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.Licensing;
using TorsaNix.UI;

namespace TorsaNix.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public class CmdLicenseInfo : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            LicenseRecord rec;
            if (!LicenseGate.TryGetInfo(out rec))
            {
                string error;
                if (!LicenseGate.EnsureActivatedOrPrompt(out error) || !LicenseGate.TryGetInfo(out rec))
                {
                    message = error;
                    return Result.Cancelled;
                }
            }

            var win = new LicenseInfoWindow(rec.Key, rec.ActivatedAtUtc, rec.ExpiresUtc, rec.ActivationsUsed, rec.ActivationsMax);
            win.ShowDialog();
            return Result.Succeeded;
        }
    }
}
