using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using SharePoint.Security.ContentScanner.Client.ViewModels;
using SharePoint.Security.ContentScanner.Engine.Analyzers;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using Xunit;

namespace SharePoint.Security.ContentScanner.Tests
{
    public class GetSitesTests
    {
        /// <summary>Gets sites as MainWindow.ProcessUrls does: credentials and tree reset first.</summary>
        private static MainViewModel GetSites(List<string> urls)
        {
            // Emptying the static credentials keeps values set by another test, as in
            // FailedSubSiteKeepsCredentialsForTheRest, from reaching this run.
            Helper.userName = string.Empty;
            Helper.userDomain = string.Empty;
            Helper.password = string.Empty;
            // Without clearing, roots left by earlier tests would stay in the tree and
            // Assert.Single on Subsites would fail.
            Helper.scanSitesView.Subsites.Clear();
            var viewModel = new MainViewModel();
            viewModel.GetSites(urls, "On-Premise", true);
            return viewModel;
        }

        [Fact]
        public void GetSitesNestsSubSitesSelected()
        {
            using (var site = new TestSite())
            {
                // Each folder's web.xml names its child webs with Web Name elements; a child's URL
                // is the parent's URL, a slash and that name.
                site.Write("team/web.xml", "<Web Title='Team'><Web Name='hr' /></Web>");
                site.Write("team/hr/web.xml", "<Web Title='HR'><Web Name='payroll' /></Web>");
                site.Write("team/hr/payroll/web.xml", "<Web Title='Payroll' />");
                var team = site.Url + "/team";

                var viewModel = GetSites(new List<string> { team });

                Assert.Empty(viewModel.Errors);
                // Only the URL passed in becomes a root; hr and payroll appear beneath it through
                // each web's own children.
                var root = Assert.Single(Helper.scanSitesView.Subsites);
                Assert.Equal(team, root.SitePath);
                var hr = Assert.Single(root.Subsites);
                Assert.Equal(team + "/hr", hr.SitePath);
                // Sub-sites come back already selected, at every depth.
                Assert.True(hr.IsSelected);
                var payroll = Assert.Single(hr.Subsites);
                Assert.Equal(team + "/hr/payroll", payroll.SitePath);
                Assert.True(payroll.IsSelected);
                // Helper.Urls holds the root and every descendant, each parent before its child.
                Assert.Equal(new[] { team, team + "/hr", team + "/hr/payroll" }, Helper.Urls);
                // Sites counts all three webs, not only the root.
                Assert.Equal(3, viewModel.Sites.Count);
            }
        }

        [Fact]
        public void TreeSavedForRecoveryReadsBack()
        {
            using (var site = new TestSite())
            {
                site.Write("team/web.xml", "<Web Title='Team'><Web Name='hr' /></Web>");
                site.Write("team/hr/web.xml", "<Web Title='HR' />");
                GetSites(new List<string> { site.Url + "/team" });
                // Clearing IsUserEnabled on hr checks that this flag survives the XML round trip
                // alongside IsSelected.
                Helper.scanSitesView.Subsites[0].Subsites[0].IsUserEnabled = false;

                // XmlSerializer writes the whole tree from the root down, sub-sites included, and
                // reads it back into new objects.
                var serializer = new XmlSerializer(typeof(SiteViewModel));
                var saved = new StringWriter();
                serializer.Serialize(saved, Helper.scanSitesView);
                var read = (SiteViewModel)serializer.Deserialize(new StringReader(saved.ToString()));

                var hr = read.Subsites.Single().Subsites.Single();
                Assert.Equal(site.Url + "/team/hr", hr.SitePath);
                Assert.True(hr.IsSelected);
                Assert.False(hr.IsUserEnabled);
            }
        }

        [Fact]
        public void SiteWithoutWebIsReportedAndTreeEmptied()
        {
            using (var site = new TestSite())
            {
                // No web.xml is written for nowhere, so the server answers 404.
                var missing = site.Url + "/nowhere";

                var viewModel = GetSites(new List<string> { missing });

                // Only the start of the message is checked: the URL followed by a period.
                Assert.StartsWith("Unable to process " + missing + ".", Assert.Single(viewModel.Errors).Message);
                // A failed root leaves neither a partial tree nor URLs behind.
                Assert.Empty(Helper.scanSitesView.Subsites);
                Assert.Empty(Helper.Urls);
            }
        }

        [Fact]
        public void FailedSubSiteKeepsCredentialsForTheRest()
        {
            using (var site = new TestSite())
            {
                // gone is listed as a child but has no web.xml, so it fails while hr succeeds.
                site.Write("team/web.xml", "<Web Title='Team'><Web Name='gone' /><Web Name='hr' /></Web>");
                site.Write("team/hr/web.xml", "<Web Title='HR' />");
                // The tree is cleared here rather than through GetSites, because that helper would
                // blank the credentials this test sets.
                Helper.scanSitesView.Subsites.Clear();
                Helper.userDomain = "CORP";
                Helper.userName = "jane";
                Helper.password = "secret";

                var viewModel = new MainViewModel();
                viewModel.GetSites(new List<string> { site.Url + "/team" }, "On-Premise", true);

                Assert.StartsWith("Unable to process " + site.Url + "/team/gone.", Assert.Single(viewModel.Errors).Message);
                // A client context made for hr after the failure still carries the credentials, so
                // the failing sub-site did not clear them.
                var credential = (NetworkCredential)Helper.GetClientContext(site.Url + "/team/hr", "On-Premise").Credentials;
                Assert.Equal(@"CORP\jane:secret", credential.Domain + @"\" + credential.UserName + ":" + credential.Password);
            }
        }

        [Fact]
        public void NoUrlsIsAnError()
        {
            // No TestSite is needed, since no URL is given.
            var viewModel = GetSites(new List<string>());

            Assert.Equal("Site collection URL(s) are required for scanning.", Assert.Single(viewModel.Errors).Message);
        }

        [Fact]
        public void GetDataReadsPatternsAndExtensions()
        {
            using (var site = new TestSite())
            {
                // The name ends at the first comma and the following space is not kept, so "Card,
                // \d{4},\d{4}" keeps its later comma in the pattern; a line without a comma gets
                // an empty name.
                File.WriteAllLines("RegExList.txt", new[] { "Card, \\d{4},\\d{4}", "\\d{3}" });
                var viewModel = new MainViewModel();

                viewModel.GetData();

                Assert.Equal(new[] { "Card", "" }, viewModel.RegExes.Select(r => r.Name));
                Assert.Equal(new[] { "\\d{4},\\d{4}", "\\d{3}" }, viewModel.RegExes.Select(r => r.Pattern));
                // These two extensions come from GetData itself; no file for them is written here.
                Assert.Equal(new[] { ".docx", ".aspx" }, viewModel.FileExtensions.Select(f => f.FileExtension));
            }
        }
    }
}
