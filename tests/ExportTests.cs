/*
 * Checks that the Excel export fills a copy of its workbook template with a summary of name/value
 * pairs and rule rows. Rules are split between two sheets by their last flag. The test runs inside
 * a TestSite, so the template and the report live in a fresh working folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharePoint.Security.DocHelpers.ExportFormats;
using Xunit;

namespace SharePoint.Security.ContentScanner.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportFillsReportFromTemplate()
        {
            using (var site = new TestSite())
            {
                // The template is copied from the program's output folder into the working folder,
                // which TestSite made the current directory.
                site.CopyFromProgram(@"ExportFormats/Templates/ExcelExportFormat.xlsx");
                IExportFormat format = new ExcelExportFormat();

                var report = format.Export(
                    new[] { new KeyValuePair<string, string>("Sites", "2"), new KeyValuePair<string, string>("Files", "5") },
                    new[] { new RuleData("Files", "Card numbers", "Failed", "plan.docx", false), new RuleData("Logging", "Log level", "Passed", "unused", true) });

                // Backslashes become slashes so Path.GetDirectoryName splits the path on any
                // platform; the report must sit in an AuditResults folder.
                Assert.Equal("AuditResults", Path.GetFileName(Path.GetDirectoryName(report.Replace('\\', '/'))));
                var summary = TestSite.ReadSheet(report, "Summary");
                Assert.Equal(new[] { "Sites", "2" }, summary[1]);
                Assert.Equal(new[] { "Files", "5" }, summary[2]);
                // Skip(1) passes the header row; the rule flagged false is the only data row here
                // and keeps all four values.
                Assert.Equal(new[] { "Files", "Card numbers", "Failed", "plan.docx" }, TestSite.ReadSheet(report, "Results").Skip(1).Single());
                // The rule flagged true goes to AppSettings with three columns only, so its fourth
                // value "unused" is not written.
                Assert.Equal(new[] { "Logging", "Log level", "Passed" }, TestSite.ReadSheet(report, "AppSettings").Skip(1).Single());
            }
        }
    }
}
