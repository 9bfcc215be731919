/*
 * The add-in's start, named in TorsaNix.addin: Revit creates it and calls OnStartup once. The ribbon
 * is built only after the license gate passes; a failed or cancelled activation leaves Revit
 * without the TorsaNix tab.
 */
using Autodesk.Revit.UI;
using TorsaNix.Licensing;
using TorsaNix.UI;

namespace TorsaNix
{
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            if (!LicenseGate.EnsureActivatedOrPrompt(out _))
                return Result.Cancelled;

            RibbonBuilder.Build(application);
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
