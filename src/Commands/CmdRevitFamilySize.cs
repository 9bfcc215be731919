/*
 * Reports the size of each loaded family of the active document. An editable family is opened,
 * saved to a temporary .rfa file whose length is its size, closed and the file deleted; a family
 * that can't be opened gets an unknown size. The rows are then listed in RevitFamilySizeDialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.UI;

namespace TorsaNix
{
    [Transaction(TransactionMode.Manual)]
    public class CmdRevitFamilySize : IExternalCommand
    {
        /// <summary>
        /// One family in the report; a negative SizeBytes means the size is unknown.
        /// </summary>
        public class FamilySizeRow
        {
            public ElementId Id { get; set; }
            public string Name { get; set; }
            public string Size { get; set; }
            public long SizeBytes { get; set; }
            public bool IsSelected { get; set; }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiapp = commandData.Application;
            Document doc = uiapp.ActiveUIDocument.Document;

            var dlg = new RevitFamilySizeDialog(uiapp, doc, MeasureFamilies(doc));
            dlg.ShowDialog();
            return Result.Succeeded;
        }

        /// <summary>
        /// Measures every loaded family. EditFamily needs no transaction open on doc.
        /// </summary>
        internal static List<FamilySizeRow> MeasureFamilies(Document doc)
        {
            var rows = new List<FamilySizeRow>();
            foreach (Family family in new FilteredElementCollector(doc).OfClass(typeof(Family)))
            {
                long bytes = MeasureFamily(doc, family);
                rows.Add(new FamilySizeRow
                {
                    Id = family.Id,
                    Name = family.Name,
                    SizeBytes = bytes,
                    Size = ToReadableSize(bytes)
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns the length of the family's saved copy, or -1 when it can't be opened or saved.
        /// </summary>
        private static long MeasureFamily(Document doc, Family family)
        {
            if (!family.IsEditable) return -1;

            string path = Path.Combine(Path.GetTempPath(), "TorsaNix_" + Guid.NewGuid().ToString("N") + ".rfa");
            Document familyDoc = null;
            try
            {
                familyDoc = doc.EditFamily(family);
                familyDoc.SaveAs(path);
                return new FileInfo(path).Length;
            }
            catch
            {
                return -1;
            }
            finally
            {
                familyDoc?.Close(false);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches GB, then prints up to
        /// two decimals. Examples: 1536 gives "1.5 KB", 1048576 gives "1 MB", 0 gives "0 B", and
        /// five terabytes stays in GB as "5120 GB". A negative value gives "N/A".
        /// </summary>
        internal static string ToReadableSize(long bytes)
        {
            if (bytes < 0)
                return "N/A";

            string[] sizes = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int order = 0;

            while (size >= 1024 && order < sizes.Length - 1)
            {
                size /= 1024;
                order++;
            }

            return string.Format("{0:0.##} {1}", size, sizes[order]);
        }
    }
}
