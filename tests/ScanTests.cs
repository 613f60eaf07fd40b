using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SharePoint.Security.ContentScanner.Client.ViewModels;
using SharePoint.Security.ContentScanner.Engine.Analyzers;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using SharePoint.Security.DocHelpers.ExportFormats;
using Xunit;

namespace SharePoint.Security.ContentScanner.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// Scans the sites as MainWindow.ButtonClickScan does: a fresh workbook copied from the
        /// template, the selected patterns of RegExList.txt and the selected file extensions.
        /// </summary>
        private static MainViewModel Scan(TestSite site, params string[] sites)
        {
            // GetData loads its patterns from this file, including the names PatternOf looks up.
            site.CopyFromProgram("RegExList.txt");
            site.CopyFromProgram(@"ExportFormats/Templates/ContentScanResult.xlsx");
            Helper.userName = string.Empty;
            Helper.userDomain = string.Empty;
            Helper.password = string.Empty;
            // The static totals add up across scans; clearing them makes the counts belong to this
            // scan only.
            Helper.scanPatternSummary.Clear();
            var viewModel = new MainViewModel();
            viewModel.GetData();
            // The workbook goes into the ScanFiles folder that TestSite created in the working
            // folder.
            viewModel.ExcelFileName = string.Format(@"{0}\{1}", Directory.GetCurrentDirectory() + @"\ScanFiles", "ScanResult.xlsx");
            // The workbook is made from the copied template before Scan runs and writes results
            // into it.
            new ExcelHelper().CreateScanExcelFile(viewModel.ExcelFileName);
            // Only selected patterns and extensions take part in the scan.
            var patterns = viewModel.RegExes.Where(r => r.IsSelected).Select(r => new Pattern { Name = r.Name, RegEx = r.Pattern }).ToList();
            var extensions = viewModel.FileExtensions.Where(f => f.IsSelected).Select(f => new SelectedFileExtension { FileExtension = f.FileExtension }).ToList();
            viewModel.Scan(sites.ToList(), patterns, extensions, "On-Premise");
            return viewModel;
        }

        private static string PatternOf(MainViewModel viewModel, string name)
        {
            var pattern = viewModel.RegExes.Single(r => r.Name == name);
            // Rows and totals name a pattern as its name, a space and its regex; this builds the
            // same string.
            return pattern.Name + " " + pattern.Pattern;
        }

        [Fact]
        public void ScanWritesMatchesOfSelectedSites()
        {
            using (var site = new TestSite())
            {
                // Team has a visible library with three files and role assignments, a hidden
                // library and the sub-site hr. Both notes.txt and the hidden secret.aspx hold a
                // card number yet produce no row.
                site.Write("team/web.xml",
                    "<Web Title='Team'><Web Name='hr' />" +
                    "<List Title='Documents' Folder='Shared Documents' Hidden='false'>" +
                    "<File Name='plan.docx'><Role Member='Team Members' Name='Contribute' /><Role Member='Team Members' Name='Read' /><Role Member='Owners' Name='Full Control' /></File>" +
                    "<File Name='home.aspx'><Role Member='Visitors' Name='Read' /></File>" +
                    "<File Name='notes.txt' /></List>" +
                    "<List Title='Hidden' Folder='_hidden' Hidden='true'><File Name='secret.aspx' /></List></Web>");
                // The card number is put in the document body and the email in the Title package
                // property, which is reported as MetaData[Title].
                using (var doc = WordprocessingDocument.Create(site.SitePath("team/Shared Documents/plan.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Card 4111-1111-1111-1111 on file")))));
                    doc.PackageProperties.Title = "jane@example.com";
                }
                // The SSN inside the markup of an ASPX page is still matched.
                site.Write("team/Shared Documents/home.aspx", "<p>SSN 123-45-6789 here</p>");
                site.Write("team/Shared Documents/notes.txt", "Card 4111-1111-1111-1111");
                site.Write("team/_hidden/secret.aspx", "Card 4111-1111-1111-1111");
                site.Write("team/hr/web.xml", "<Web Title='HR'><List Title='Pages' Folder='Pages'><File Name='pay.aspx' /></List></Web>");
                // pay.aspx has no Role elements, so its permissions column is empty.
                site.Write("team/hr/Pages/pay.aspx", "Card 5500-0000-0000-0004 ok");

                var viewModel = Scan(site, site.Url + "/team", site.Url + "/team/hr");

                Assert.Empty(viewModel.Errors);
                var card = PatternOf(viewModel, "Credit Card Number");
                var ssn = PatternOf(viewModel, "US Social Security Number");
                var email = PatternOf(viewModel, "Email Address");
                // The header is skipped, each row is joined with "|" and rows are sorted
                // ordinally, so the order of writing does not matter. Columns are URL, match,
                // pattern, file type, permissions and metadata source. Roles of one member are
                // merged, as in "Team Members: Contribute, Read; Owners: Full Control".
                var rows = TestSite.ReadSheet(viewModel.ExcelFileName, "Scan Results").Skip(1).Select(r => string.Join("|", r)).OrderBy(r => r, StringComparer.Ordinal);
                var docs = site.Url + "/team/Shared Documents/";
                Assert.Equal(new[]
                {
                    docs + "home.aspx|123-45-6789|" + ssn + "|Web Page ASPX|Visitors: Read|",
                    docs + "plan.docx|4111-1111-1111-1111|" + card + "|Word Doc|Team Members: Contribute, Read; Owners: Full Control|",
                    docs + "plan.docx|jane@example.com|" + email + "|Word Doc|Team Members: Contribute, Read; Owners: Full Control|MetaData[Title]",
                    site.Url + "/team/hr/Pages/pay.aspx|5500-0000-0000-0004|" + card + "|Web Page ASPX||",
                }, rows);
                // Totals count matches per pattern over both sites: the card in plan.docx and
                // pay.aspx gives 2, email and SSN 1 each.
                Assert.Equal(new[] { card + "=2", email + "=1", ssn + "=1" },
                    Helper.scanPatternSummary.Select(s => s.Key + "=" + s.Value).OrderBy(s => s, StringComparer.Ordinal));
                // Both sites are listed in the order given.
                Assert.Equal(new[] { site.Url + "/team", site.Url + "/team/hr" }, File.ReadAllLines(@"ScanFiles/SuccessfullyScannedSitesList.txt"));
                Assert.Equal(2, viewModel.SuccessfullyScannedCount);
            }
        }

        [Fact]
        public void MissingFileIsReportedAndRestOfLibraryScanned()
        {
            using (var site = new TestSite())
            {
                // gone.aspx is listed but not written, so the server answers 404 for it.
                site.Write("team/web.xml", "<Web Title='Team'><List Title='Documents' Folder='Docs'><File Name='gone.aspx' /><File Name='home.aspx' /></List></Web>");
                site.Write("team/Docs/home.aspx", "SSN 123-45-6789");

                var viewModel = Scan(site, site.Url + "/team");

                var error = Assert.Single(viewModel.Errors).Message;
                Assert.StartsWith("Failed to scan file " + site.Url + "/team/Docs/gone.aspx.", error);
                // The same message is the last row of the Errors sheet, in a single cell.
                Assert.Equal(error, TestSite.ReadSheet(viewModel.ExcelFileName, "Errors").Last().Single());
                // home.aspx, listed after the failing file, still yields its row.
                Assert.Equal(site.Url + "/team/Docs/home.aspx", TestSite.ReadSheet(viewModel.ExcelFileName, "Scan Results").Skip(1).Single()[0]);
            }
        }

        /// <summary>
        /// Subclasses the ASPX scanner to call its Scan method on plain text written to a temporary
        /// file named as page.aspx.
        /// </summary>
        private class TextScanner : ASPXDocumentScanner
        {
            public List<ScanResult> ScanText(string text, string regEx)
            {
                var path = Path.GetTempFileName();
                File.WriteAllText(path, text);
                try
                {
                    return Scan(path, new List<Pattern> { new Pattern { RegEx = regEx } }, "page.aspx");
                }
                finally
                {
                    // The temporary file is deleted even when Scan throws.
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void ScanRules()
        {
            // .txt has no scanner, so the factory throws.
            Assert.Throws<InvalidOperationException>(() => DocumentScannerFactory.Create(".txt"));

            var aspxOnly = new List<SelectedFileExtension> { new SelectedFileExtension { FileExtension = ".aspx" } };
            // Case is ignored: "Home.ASPX" matches ".aspx", and extensions not in the list are
            // refused.
            Assert.True(Helper.CanScanDocument("Home.ASPX", aspxOnly));
            Assert.False(Helper.CanScanDocument("plan.docx", aspxOnly));
            Assert.False(Helper.CanScanDocument("notes.txt", aspxOnly));

            // Text is split at spaces, commas and carriage returns, and each matching word is
            // returned whole. "X" plus sixty fours is 61 characters but comes back as its first
            // 50: "X" and 49 fours.
            var results = new TextScanner().ScanText("X1 X2,X3\rX" + new string('4', 60), "X");
            Assert.Equal(new[] { "X1", "X2", "X3", "X" + new string('4', 49) }, results.Select(r => r.MatchingContent));
            // Pattern holds the regex, since the test leaves Name unset.
            Assert.Equal("X", results[0].Pattern);
        }
    }
}
