/*
 * The example host: plays Revit's part for the add-in, on the Revit API stand-in, and no more.
 * Given a manifest (.addin) it loads the assembly the manifest names, creates the application class
 * and calls OnStartup, then prints its result or the exception that escaped. Given also a command
 * class name, it creates that command as a ribbon click does and runs it on a document holding three
 * grids and a wall, all preset as the user's picks.
 *
 *   mono RevitHost.exe <path to TorsaNix.addin> [command class, e.g. TorsaNix.Commands.CmdAbout]
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: RevitHost.exe <manifest.addin> [command class]");
                return 2;
            }

            XElement addIn = XDocument.Load(args[0]).Root.Element("AddIn");
            string name = addIn.Element("Name").Value;
            string assemblyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), addIn.Element("Assembly").Value);
            Assembly assembly = Assembly.LoadFrom(assemblyPath);

            var ribbon = new UIControlledApplication();
            try
            {
                var application = (IExternalApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value);
                Console.WriteLine("OnStartup of " + name + ": " + application.OnStartup(ribbon));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to initialize the add-in \"" + name + "\": " + ex.GetType().FullName + ": " + ex.Message);
            }

            if (args.Length > 1)
                RunCommand(assembly, args[1]);
            return 0;
        }

        private static void RunCommand(Assembly assembly, string commandClass)
        {
            var doc = new Document();
            var picks = new Element[4];
            using (var t = new Transaction(doc, "Example model"))
            {
                t.Start();
                for (int i = 0; i < 3; i++)
                    picks[i] = Grid.Create(doc, Line.CreateBound(new XYZ(i * 20, 0, 0), new XYZ(i * 20, 50, 0)));
                picks[3] = Wall.Create(doc, Line.CreateBound(new XYZ(50, 0, 0), new XYZ(50, 40, 0)), ElementId.InvalidElementId, false);
                t.Commit();
            }
            var app = new UIApplication(doc);
            app.ActiveUIDocument.Selection.PresetPick(picks);

            Console.WriteLine("Command " + commandClass + ":");
            try
            {
                var command = (IExternalCommand)assembly.CreateInstance(commandClass);
                string message = null;
                Result result = command.Execute(new ExternalCommandData { Application = app }, ref message, new ElementSet());
                Console.WriteLine("Result: " + result + (string.IsNullOrEmpty(message) ? "" : ", message: " + message));
            }
            catch (Exception ex)
            {
                Console.WriteLine("The command failed: " + ex.GetType().FullName + ": " + ex.Message);
            }
        }
    }
}
