// Helpers for the tests: builds the stand-in document inside transactions and runs a command as a
// ribbon click does, capturing what its TaskDialogs print.
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorsaNix.Tests
{
    internal static class RevitTestModel
    {
        public static T Add<T>(Document doc, Func<T> create)
        {
            using (var t = new Transaction(doc, "Test setup"))
            {
                t.Start();
                T created = create();
                t.Commit();
                return created;
            }
        }

        public static Grid AddGrid(Document doc, double x0, double y0, double x1, double y1) =>
            Add(doc, () => Grid.Create(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0))));

        /// <summary>Runs the command on the application's active document; returns the dialogs' text.</summary>
        public static string Run(IExternalCommand command, UIApplication app, out Result result, out string message)
        {
            var printed = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(printed);
            try
            {
                message = null;
                result = command.Execute(new ExternalCommandData { Application = app }, ref message, new ElementSet());
            }
            finally
            {
                Console.SetOut(original);
            }
            return printed.ToString();
        }
    }
}
