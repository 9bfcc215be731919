/*
 * Runs the About command on an empty document and checks that it succeeds and prints the assembly
 * version and the product web page.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TorsaNix.Commands;
using Xunit;
using static TorsaNix.Tests.RevitTestModel;

namespace TorsaNix.Tests
{
    public class CmdAboutTests
    {
        [Fact]
        public void Shows_the_product_version_and_website()
        {
            string printed = Run(new CmdAbout(), new UIApplication(new Document()), out Result result, out _);

            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Version " + typeof(CmdAbout).Assembly.GetName().Version, printed);
            Assert.Contains("https://www.vendor.example/torsanix-smart-revit-tool/", printed);
        }
    }
}
