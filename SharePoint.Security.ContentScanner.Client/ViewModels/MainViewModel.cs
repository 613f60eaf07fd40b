/*
 * Holds the state the scanner wizard works with: the sites to scan, the search patterns, the file
 * types and the errors found. GetData must run first, because RegExes and FileExtensions stay null
 * until it does. GetSites rebuilds Sites from Helper.GetSites and drops duplicates. Scan sends
 * every chosen site through one Scanner, then copies its errors and success count back. GetSites
 * and Scan both clear the shared Errors list before they start, except when GetSites rejects an
 * empty URL list, where the new error is added to the old ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using SharePoint.Security.ContentScanner.Engine.Analyzers;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using log4net;
using SharePoint.Security.DocHelpers.ExportFormats;

namespace SharePoint.Security.ContentScanner.Client.ViewModels
{
    class MainViewModel
    {
        /// <summary>
        /// Copied from the scanner at the end of Scan, so it holds only the count from the latest
        /// run.
        /// </summary>
        public int SuccessfullyScannedCount = 0;
        public int PreviousSelectedSites = 0;
        public int PreviousScannedSites = 0;
        public int TotalSitesSelectedForScan = 0;

        public MainViewModel()
        {
            Errors = new List<ErrorInfo>();
        }

        /// <summary>
        /// Reads RegExList.txt from the working directory, so a missing file throws here and
        /// FileExtensions is never built.
        /// </summary>
        public void GetData()
        {
            GetRegExPatterns();
            GetFileExtensions();
        }

        public List<SiteViewModel> Sites{ get; set; }
        public BindingList<RegExViewModel> RegExes { get; set; }
        public BindingList<FileExtensionViewModel> FileExtensions { get; set; }
        public List<ErrorInfo> Errors { get; set; }
        public string CustomRegEx { get; set; }
        public bool IsRecovery { get; set; }
        public string ExcelFileName { get; set; }


        /// <summary>
        /// With null or no URLs it records one error and returns, leaving Sites as it was.
        /// </summary>
        public void GetSites(List<string> urls, string type, bool fetchSubSites)
        {
            var log = Logger.Log;
            try
            {
                if (urls == null || urls.Count == 0)
                {
                    Errors.Add(new ErrorInfo("Site collection URL(s) are required for scanning."));
                    return;
                }

                Errors.Clear();
                Sites = new List<SiteViewModel>();

                // Helper.Urls is static and shared, so it is emptied before each fetch.
                Helper.Urls.Clear();
                foreach (var site in Helper.GetSites(urls, Errors, type, false, fetchSubSites))
                {
                    // Sites are compared by their ToString text and the first copy is kept; every
                    // new site starts selected.
                    if (!Sites.Exists(s => s.SitePath.Equals(site.ToString())))
                        Sites.Add(new SiteViewModel { IsSelected = true, SitePath = site });
                }
            }
            catch (ArgumentException ex)
            {
                // Only an ArgumentException is logged before being rethrown; other exceptions pass
                // up without a log entry.
                log.Error("An error has occured: " + ex.Message);
                throw;
            }
        }


        private void GetRegExPatterns()
        {
            var lines = File.ReadAllLines("RegExList.txt");
            RegExes = new BindingList<RegExViewModel>();
            foreach (var line in lines)
            {
                // A limit of 2 splits only at the first comma, so commas inside a pattern survive:
                // "Card, \d{4},\d{4}" gives name "Card" and pattern "\d{4},\d{4}". A line with no
                // comma becomes a pattern with an empty name.
                var arr = line.Split(",".ToCharArray(), 2);
                string name, pattern;
                if (arr.Length == 2)
                {
                    name = arr[0].Trim();
                    pattern = arr[1].Trim();
                }
                else
                {
                    name = string.Empty;
                    pattern = arr[0].Trim();
                }
                RegExes.Add(new RegExViewModel { IsSelected = true, Name = name, Pattern = pattern });
            }

        }

        private void GetFileExtensions()
        {
            FileExtensions = new BindingList<FileExtensionViewModel>();
            FileExtensions.Add(new FileExtensionViewModel() { IsSelected = true, Name = "Word Document", FileExtension = ".docx" });
            FileExtensions.Add(new FileExtensionViewModel() { IsSelected = true, Name = "ASPX Page", FileExtension = ".aspx" });
        }


        public void Scan(List<string> sites, List<Pattern> regexs, List<SelectedFileExtension> fileExtns, string type)
        {
            Errors.Clear();
            // A new Scanner per call means only the two counts below carry over from earlier runs.
            Scanner scanner = new Scanner();
            
            // Delete any previous scan results.
            if (File.Exists("ScanFiles\\SuccessfullyScannedSitesList.txt"))
            {
                File.Delete("ScanFiles\\SuccessfullyScannedSitesList.txt");
            }

            // Set the count of total sites selected.
            scanner.totalSitesSelectedForScan = this.TotalSitesSelectedForScan;

            // Set the count of previously scanned sites.
            scanner.previousScannedSites = this.PreviousScannedSites;

            foreach (var site in sites)
            {
                // All sites go through the same Scanner and the same ExcelFileName, and its errors
                // and success count are read once after the loop.
                scanner.Scan(site.Trim(), regexs, fileExtns, type, ExcelFileName);
            }
            foreach (var err in scanner.Errors)
            {
                Errors.Add(err);
            }
            SuccessfullyScannedCount = scanner.sitesSuccessfullyScanned;
        }
    }

    public class RegExViewModel
    {
        public string Pattern { get; set; }
        public bool IsSelected { get; set; }
        public string Name { get; set; }
    }

    public class FileExtensionViewModel
    {
        public string FileExtension { get; set; }
        public bool IsSelected { get; set; }
        public string Name { get; set; }
    }
}
