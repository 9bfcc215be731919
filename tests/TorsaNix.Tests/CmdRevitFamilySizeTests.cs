/*
 * Checks that a family's size comes from saving the editable family to a file and reading the
 * file's length, that a family which cannot be edited gets -1 and N/A, and how byte counts read as
 * text.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;
using static TorsaNix.Tests.RevitTestModel;

namespace TorsaNix.Tests
{
    public class CmdRevitFamilySizeTests
    {
        [Fact]
        public void Editable_families_get_their_saved_length_and_others_NA()
        {
            var doc = new Document();
            var door = Add(doc, () => new Family(doc, "Single-Door", true));
            var column = Add(doc, () => new Family(doc, "Concrete-Rectangular-Column", true));
            var inPlace = Add(doc, () => new Family(doc, "In-Place Wall", false));
            // Gives the reference length: the family document is saved to a temporary file,
            // measured, then deleted.
            long SavedLength(Family f)
            {
                string path = Path.GetTempFileName();
                doc.EditFamily(f).SaveAs(path);
                long length = new FileInfo(path).Length;
                File.Delete(path);
                return length;
            }
            // GetTempFileName makes .tmp files, so only .rfa files left behind by the command
            // change this count.
            int tempFilesBefore = Directory.GetFiles(Path.GetTempPath(), "*.rfa").Length;

            var rows = CmdRevitFamilySize.MeasureFamilies(doc).ToDictionary(r => r.Id);

            Assert.Equal(3, rows.Count);
            Assert.Equal("Single-Door", rows[door.Id].Name);
            Assert.Equal(SavedLength(door), rows[door.Id].SizeBytes);
            Assert.Equal(SavedLength(door) + " B", rows[door.Id].Size);
            Assert.Equal(SavedLength(column), rows[column.Id].SizeBytes);
            Assert.NotEqual(rows[door.Id].SizeBytes, rows[column.Id].SizeBytes);
            Assert.Equal(-1, rows[inPlace.Id].SizeBytes);
            Assert.Equal("N/A", rows[inPlace.Id].Size);
            Assert.Equal(tempFilesBefore, Directory.GetFiles(Path.GetTempPath(), "*.rfa").Length);
        }

        [Theory]
        [InlineData(1536, "1.5 KB")]
        [InlineData(5L * 1024 * 1024 * 1024 * 1024, "5120 GB")]
        public void Readable_size_steps_units_up_to_GB(long bytes, string expected)
        {
            Assert.Equal(expected, CmdRevitFamilySize.ToReadableSize(bytes));
        }
    }
}
