/*
 * Drives a WPF window that gathers site URLs, regex patterns and file extensions, runs a content
 * scan on a background worker through MainViewModel, and writes the results to an Excel workbook.
 * Getting sites fills the shared root node Helper.scanSitesView, which the tree binds to; scanning
 * walks that tree for checked nodes. Before each scan, progress files are written under ScanFiles
 * (tree XML, settings, site lists, summaries), and a finished scan deletes them. At startup
 * RecoverPreviousScan therefore spots an interrupted run, restores its settings and counts, and
 * offers to rescan only the sites not recorded as scanned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;
using System.ComponentModel;
using SharePoint.Security.ContentScanner.Client.ViewModels;
using SharePoint.Security.ContentScanner.Engine.Analyzers;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using System.Diagnostics;
using SharePoint.Security.DocHelpers.ExportFormats;
using System.IO;
using System.Windows.Documents;
using System.Xml.Serialization;

namespace SharePoint.Security.ContentScanner.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Site URLs picked from the tree for the current scan; GetUserSelectedUrls keeps it free
        /// of case-insensitive duplicates, and ButtonClickScan clears it at the start of every
        /// scan.
        /// </summary>
        private List<string> urls = new List<string>();
        /// <summary>
        /// Patterns for the current scan, rebuilt on every Scan click from the checked list items
        /// plus the custom pattern box, then handed to viewModel.Scan.
        /// </summary>
        private List<Pattern> regexs = new List<Pattern>();
        /// <summary>
        /// Extensions for the current scan, rebuilt on every Scan click from the checked combo
        /// items.
        /// </summary>
        private List<SelectedFileExtension> fileExtensions = new List<SelectedFileExtension>();
        private string _siteUrl = string.Empty;
        /// <summary>
        /// Deployment type text from CboType. The value "Online" selects the synchronous fetch and
        /// the recovery context call; any other value goes through the credential path. It is empty
        /// after startup, so the first scan of a recovered run reads the type that
        /// RecoverPreviousScan put into the combo.
        /// </summary>
        private string _type = string.Empty;
        /// <summary>
        /// Site counts from an interrupted run, read back from SitesScannedSummary.txt. They are
        /// added to this run's counts so a recovered scan reports totals for the whole job; a fresh
        /// scan resets them to zero.
        /// </summary>
        private int _prerecoveryscannedsites = 0;
        private int _prerecoveryselectedsites = 0;
        /// <summary>
        /// Error messages of the interrupted run, restored from ErrorSummary.txt and appended to
        /// viewModel.Errors when the scan ends, so the Errors tab covers both runs.
        /// </summary>
        private List<ErrorInfo> _prerecoveryErrors = new List<ErrorInfo>();
       
        /// <summary>
        /// Holds the pattern and extension lists, the site fetch and scan calls, the error list,
        /// the workbook path, and the recovery flag and counts used by every handler here.
        /// </summary>
        private MainViewModel viewModel;
        /// <summary>
        /// Set when the saved settings of an interrupted run say credentials were used. The next
        /// Scan click then requires the user name and password again, because only this fact, not
        /// the password, is kept on disk.
        /// </summary>
        protected bool RecoveryModeUserCredentials = false;
        protected string UserName = string.Empty;
        protected string Password = string.Empty;
       
        /// <summary>
        /// Loads the view model data before binding the lists to it, makes sure the ScanFiles
        /// working folder exists, and only then calls RecoverPreviousScan, which reads from that
        /// folder and may change the bound selections.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            viewModel = new MainViewModel();
            viewModel.GetData();

            // The controls are bound to the view model's own collections, so the items
            // ButtonClickScan reads back from ListRegEx.Items are the same objects
            // RecoverPreviousScan re-checks.
            ListRegEx.ItemsSource = viewModel.RegExes;
            ComboFileExtension.ItemsSource = viewModel.FileExtensions;


            // The window starts with the deployment section open and the URL-from-text source
            // chosen, and it is not in recovery until RecoverPreviousScan says so.
            ExpanderDeploymentType.IsExpanded = true;
            RdUrlFromTxt.IsChecked = true;
            viewModel.IsRecovery = false;
            //Create 'ScanFiles' directory to write required files while scanning.
            if (!Directory.Exists(Directory.GetCurrentDirectory() + @"\ScanFiles"))
            { Directory.CreateDirectory(Directory.GetCurrentDirectory() + @"\ScanFiles"); }
            
            RecoverPreviousScan();
        }

        //Event hadler for `Scan Site` button.
        private void ButtonClickScan(object sender, RoutedEventArgs e)
        {
            // Builds the scan inputs on the UI thread, records them in the ScanFiles progress
            // files, validates them, then runs viewModel.Scan on a BackgroundWorker. In recovery
            // mode it reuses the earlier workbook, counts and pattern totals; otherwise it starts
            // a new workbook and resets them. Any exception thrown before the worker starts is
            // logged under a new correlation id that is also shown to the user.
            var logger = Logger.Log;
            string excelFileName = null;
            ExcelHelper excelHelp = new ExcelHelper();

            try
            {
                logger.Info(string.Format("------------------------------ Scan Started On : {0} ------------------------------", DateTime.Now.ToString()));
                logger.Info(string.Format("Temp Folder Path: {0}", Path.GetTempPath()));
                // Per-scan inputs and on-screen results are wiped first, so nothing from an
                // earlier scan in this session leaks into the new lists or grids.
                urls.Clear();
                regexs.Clear();
                fileExtensions.Clear();
                Helper.scanSummary.Clear();
                GDResults.ItemsSource = null;
                GDResults.Items.Refresh();
                GDScanPatter.ItemsSource = null;
                GDScanPatter.Items.Refresh();
                GDErrors.ItemsSource = null;
                GDErrors.Items.Refresh();
                ((TabItem)ScanResultsTab.Items[1]).Header = "Errors";

                // Incase of recovery mode, need to get the selected site collections deployment type.
                if (_type == string.Empty)
                {
                    _type = CboType.SelectedValue.ToString();
                }

                if (!viewModel.IsRecovery)
                {
                    // The name pattern uses hh for a 12-hour clock and tt for the AM/PM marker, so
                    // morning and evening scans at the same clock time get different names.
                    excelFileName = string.Format("ScanResult-{0:yyyy-MM-dd_hh-mm-ss-tt}.xlsx", DateTime.Now);

                    // The full path is kept on the view model, and SaveScanSettings stores it, so
                    // a recovered run can add to the same workbook.
                    viewModel.ExcelFileName = string.Format(@"{0}\{1}", Directory.GetCurrentDirectory() + @"\ScanFiles", excelFileName);
                    // Create Excel file.
                    excelHelp.CreateScanExcelFile(viewModel.ExcelFileName);

                    // Clearing the carried counts, errors and pattern totals, and deleting
                    // PatternSummary.txt, keeps a fresh scan from adding to the figures of an
                    // earlier interrupted run.
                    _prerecoveryscannedsites = 0;
                    _prerecoveryselectedsites = 0;
                    _prerecoveryErrors.Clear();
                    viewModel.PreviousSelectedSites = 0;
                    viewModel.PreviousScannedSites = 0;
                    Helper.scanPatternSummary.Clear();
                    if (File.Exists(@"ScanFiles\PatternSummary.txt")) { File.Delete(@"ScanFiles\PatternSummary.txt"); }
                } // create a new excelsheet for only fresh scan requests, for recovery mode it should be the same as previous request

                // The tree, with its checked states, is written to ScanSiteView.xml before any URL
                // is listed, so a crash during the scan leaves enough on disk for
                // RecoverPreviousScan to rebuild it.
                SaveTreeView(Helper.scanSitesView);

                // Check for existence of file 'ToBeScannedSitesList.txt' and delete it if found.
                // if file is already present, deleted file and then rerun.
                if (File.Exists(@"ScanFiles\ToBeScannedSitesList.txt"))
                    File.Delete(@"ScanFiles\ToBeScannedSitesList.txt");

                // ReadUserCredential returns true when it has already shown an error, so the scan
                // stops there. On success the flag is cleared so later scans skip this check, and
                // Get Sites, hidden during recovery, is shown again.
                if (RecoveryModeUserCredentials)
                {
                    if (ReadUserCredential())
                    {
                        return;
                    }
                    else
                    {
                        RecoveryModeUserCredentials = false;
                        BtnGetSites.Visibility = System.Windows.Visibility.Visible;
                    }

                }


                // Settings are saved with the count of top-level tree items and zero successes.
                // The loop then refills urls and, by appending, ToBeScannedSitesList.txt; that
                // file was deleted just above, so it lists only this scan's sites.
                SaveScanSettings(mainTree.Items.Count, 0);
                foreach (SiteViewModel rootViewModel in mainTree.Items)
                {
                    // In recovery the root items themselves are walked, because the rebuilt tree
                    // keeps the failed sites checked inside them; a fresh scan starts from each
                    // root's subsites. Walking the same roots again adds nothing twice, since
                    // GetUserSelectedUrls skips URLs already in urls.
                    if (viewModel.IsRecovery)
                    {
                        List<SiteViewModel> viewModelRoot = new List<SiteViewModel>();
                        foreach (SiteViewModel svr in mainTree.Items)
                        {
                            viewModelRoot.Add(svr);
                        }
                        GetUserSelectedUrls(viewModelRoot);
                    }
                    else
                        GetUserSelectedUrls(rootViewModel.Subsites);
                }


                // Writes count,label lines: the scanned count carried from an earlier run, then
                // the selected count. On a fresh scan of 5 sites that gives "0,No. of sites
                // scanned" and "5,No. of sites selected for scan"; in recovery the selected count
                // from the first run is kept.
                if (!File.Exists(@"ScanFiles\SitesScannedSummary.txt"))
                {
                    File.AppendAllText(@"ScanFiles\SitesScannedSummary.txt", _prerecoveryscannedsites.ToString() + @",No. of sites scanned" + Environment.NewLine);
                    File.AppendAllText(@"ScanFiles\SitesScannedSummary.txt", (viewModel.IsRecovery ? _prerecoveryselectedsites.ToString() : urls.Count.ToString()) + @",No. of sites selected for scan" + Environment.NewLine);
                }

                // Pattern totals are written as value,key lines, the reverse of SummaryInfo's
                // order, and RecoverPreviousScan reads them back the same way. On a fresh scan the
                // totals were just cleared, so no file is created until there are entries.
                if (!File.Exists(@"ScanFiles\PatternSummary.txt"))
                {
                    foreach (var item in Helper.scanPatternSummary)
                    {
                        File.AppendAllText(@"ScanFiles\PatternSummary.txt", item.Value.ToString() + "," + item.Key.ToString() + Environment.NewLine);
                    }
                }
                // Earlier-run errors are saved one message per line; with no earlier errors, no
                // file is created.
                if (!File.Exists(@"ScanFiles\ErrorSummary.txt"))
                {
                    foreach (var item in _prerecoveryErrors)
                    {
                        File.AppendAllText(@"ScanFiles\ErrorSummary.txt", item.Message + Environment.NewLine);
                    }
                }

                // Summary rows go into the shared Helper.scanSummary, which both the results grid
                // and the workbook summary use once the scan ends.
                Helper.scanSummary.Add(new SummaryInfo() { Key = "Excel File Name", Value = viewModel.ExcelFileName });

                // The selected count covers the whole job. In recovery urls holds only the failed
                // sites, so adding the sites already scanned, for example 6 failed plus 4 done,
                // gives the 10 first selected.
                Helper.scanSummary.Add(new SummaryInfo() { Key = "No. of Sites selected for Scan", Value = (urls.Count + _prerecoveryscannedsites).ToString() });
                viewModel.TotalSitesSelectedForScan = urls.Count + _prerecoveryscannedsites;
                // Get user selected regex.
                foreach (var item in ListRegEx.Items)
                {
                    // Only checked patterns are used. The as-cast skips any list item that is not
                    // a RegExViewModel.
                    RegExViewModel model = item as RegExViewModel;
                    if (model != null && model.IsSelected)
                    {
                        regexs.Add(new Pattern() { Name = model.Name, RegEx = model.Pattern });
                    }
                }

                // A non-empty custom box adds one more pattern under the fixed name Custom, which
                // SaveScanSettings and recovery use to find it again.
                if (!string.IsNullOrEmpty(TxtRegEx.Text.Trim()))
                {
                    regexs.Add(new Pattern() { Name = "Custom", RegEx = TxtRegEx.Text.Trim() });
                }

                // Get user selected file extensions.
                foreach (var item in ComboFileExtension.Items)
                {
                    FileExtensionViewModel model = item as FileExtensionViewModel;
                    if (model != null && model.IsSelected)
                    {
                        fileExtensions.Add(new SelectedFileExtension() { FileExtension = model.FileExtension });
                    }
                }

                // The checks run in this order, so only the first missing input is reported. The
                // scan starts only with at least one pattern, one URL and one extension.
                if (regexs.Count == 0)
                {
                    MessageBox.Show(@"Please select regular expressions to scan.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (urls.Count == 0)
                {
                    MessageBox.Show(@"Please select URLs to scan.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (fileExtensions.Count == 0)
                {
                    MessageBox.Show("Please select File Extensions to scan.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    _siteUrl = TxtUrl.Text;
                    // urls.First() always has a value here, because an empty list was rejected by
                    // the checks above; only the first URL is used to obtain the context.
                    if (_type == "Online" && viewModel.IsRecovery)
                    {
                        //Need to fetch the context in case of recovery and deployment mode as Online,
                        //since context fetching was earlier based on prompt authentication provided by user.
                        Helper.GetClientContext(urls.First(), _type);
                    }
                    BackgroundWorker worker = new BackgroundWorker();
                    // DoWork runs off the UI thread, so every grid and control change is pushed
                    // back through Dispatcher.Invoke. Helper.scanSummary and the view model are
                    // shared with that thread.
                    worker.DoWork += (o, ea) =>
                    {
                        // Errors are cleared for each scan. Earlier-run errors are kept apart in
                        // _prerecoveryErrors and merged in only after the scan.
                        viewModel.Errors.Clear();
                        // Trigger scan process.
                        viewModel.Scan(urls, regexs, fileExtensions, _type);

                        Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                // The scanned count also includes the earlier run, for example 6
                                // scanned now plus 4 before gives 10.
                                Helper.scanSummary.Add(new SummaryInfo() { Key = "No. of sites scanned", Value = (viewModel.SuccessfullyScannedCount + _prerecoveryscannedsites).ToString() });
                                // The sources are set to null before rebinding, so the grids take
                                // up the same shared collections afresh.
                                GDErrors.ItemsSource = null;
                                GDResults.ItemsSource = null;
                                GDScanPatter.ItemsSource = null;
                                GDResults.ItemsSource = Helper.scanSummary;
                                GDScanPatter.ItemsSource = Helper.scanPatternSummary;
                                // WPF allows Items.Clear only while no ItemsSource is set, which
                                // is why the source was nulled above.
                                GDErrors.Items.Clear();
                                // Earlier-run errors are appended to the live list, so the count
                                // in the tab header covers both runs.
                                if (_prerecoveryErrors.Count > 0) { viewModel.Errors.AddRange(_prerecoveryErrors); }
                                GDErrors.ItemsSource = viewModel.Errors;
                                ((TabItem)ScanResultsTab.Items[1]).Header = string.Format("Errors ({0})", viewModel.Errors.Count);
                                // The summary and pattern totals go into the workbook created at
                                // the start of this scan, or of the interrupted one when
                                // recovering.
                                excelHelp.AddSummary(viewModel.ExcelFileName, Helper.scanSummary);
                                excelHelp.AddPatternSummary(viewModel.ExcelFileName, Helper.scanPatternSummary);
                              
                                // A finished scan removes each progress file, so the next start
                                // finds no interrupted run. IsRecovery is then reset so the next
                                // Scan creates a new workbook.
                                if (File.Exists(@"ScanFiles\ToBeScannedSitesList.txt"))
                                    File.Delete(@"ScanFiles\ToBeScannedSitesList.txt");

                                if (File.Exists(@"ScanFiles\SuccessfullyScannedSitesList.txt"))
                                    File.Delete(@"ScanFiles\SuccessfullyScannedSitesList.txt");

                                if (File.Exists(@"ScanFiles\ScanSettings.txt"))
                                    File.Delete(@"ScanFiles\ScanSettings.txt");

                                if (File.Exists(@"ScanFiles\PatternSummary.txt")) { File.Delete(@"ScanFiles\PatternSummary.txt"); }
                                if (File.Exists(@"ScanFiles\ScanSiteView.xml")) { File.Delete(@"ScanFiles\ScanSiteView.xml"); }
                                if (File.Exists(@"ScanFiles\SitesScannedSummary.txt")) File.Delete(@"ScanFiles\SitesScannedSummary.txt");
                                if (File.Exists(@"ScanFiles\ErrorSummary.txt")) File.Delete(@"ScanFiles\ErrorSummary.txt");
                                viewModel.IsRecovery = false;
                            }
                            catch (Exception ex)
                            {
                                // An error during this UI update only shows its message. DoWork
                                // still ends normally, so RunWorkerCompleted still offers the
                                // workbook.
                                MessageBox.Show(ex.Message);
                                return;
                            }
                        }));
                    };

                    // Runs on the UI thread after DoWork. ea.Error carries any exception that
                    // escaped the DoWork body; in that case the completion log line and the
                    // workbook prompt are skipped.
                    worker.RunWorkerCompleted += (o, ea) =>
                    {
                        ProgressIndicator.IsBusy = false;
                        if (ea.Error != null)
                        {
                            MessageBox.Show(@"An unexpected error occurred while scanning for the content. " + ea.Error.Message, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        logger.Info(string.Format("------------------------------ Scan Completed On : {0} ------------------------------", DateTime.Now.ToString()));
                        DisplayExcelFileDetails(viewModel.ExcelFileName);
                    };

                    // The busy overlay is shown before the worker starts and hidden only in
                    // RunWorkerCompleted, on success or failure.
                    ProgressIndicator.IsBusy = true;
                    ProgressIndicator.BusyContent = @"Scanning site content. Please wait...";
                    // Run background worker.
                    worker.RunWorkerAsync();

                }
            }
            catch (Exception ex)
            {
                // The correlation id links the log entry to the text in the message box, so a
                // reported error can be found in the log.
                var correlationId = string.Format(CultureInfo.CreateSpecificCulture(@"en-US"), @"[UI Correlation Id : {0}]", Guid.NewGuid());
                var uiMessage = string.Format(CultureInfo.CreateSpecificCulture(@"en-US"), "\n\nError: An unexpected error occurred while fetching the data. {0}", correlationId);
                logger.Error(uiMessage, ex);

                var displayMessage = string.Format(CultureInfo.CreateSpecificCulture(@"en-US"), "An unexpected error occurred while scanning for the content. Please refer error log for {0}", correlationId);
                MessageBox.Show(displayMessage, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //Function to recursively get URls to scan. Only 'user selected' URLs are returned.
        private void GetUserSelectedUrls(IEnumerable<SiteViewModel> siteCollection)
        {
            // Walks the subtree depth-first and recurses into every node's Subsites even when the
            // node itself is unchecked, so a checked subsite under an unchecked parent is still
            // picked. Each new URL goes both into urls and onto ToBeScannedSitesList.txt, which
            // RecoverPreviousScan compares with the scanned list after a crash.
            foreach (var item in siteCollection)
            {
                // Paths that differ only in case count once, and the node whose SitePath is the
                // label "Sites to Scan" is never added.
                if (item.IsSelected && !urls.Contains(item.SitePath, StringComparer.OrdinalIgnoreCase) && !item.SitePath.Equals("Sites to Scan"))
                {
                    urls.Add(item.SitePath);
                    File.AppendAllText(@"ScanFiles\ToBeScannedSitesList.txt", item.SitePath + Environment.NewLine);
                }

                GetUserSelectedUrls(item.Subsites);
            }
        }

        /// <summary>
        /// Event Handler for `GetSites` button
        /// </summary>
        /// <param name="sender">Sender Object</param>
        /// <param name="e">event argument</param>
        private void BtnGetSitesClick1(object sender, RoutedEventArgs e)
        {
            //Read the site collection URLs from the provided file.
            if ((bool)RdUrlFromFile.IsChecked)
            {
                // File source: each non-empty line of the chosen file becomes one site collection
                // URL. Lines are not trimmed, and a file with only empty lines is rejected before
                // any fetch.
                string inputFile = TxtUrlFromFile.Text.Trim();

                if (string.IsNullOrEmpty(inputFile))
                {
                    MessageBox.Show(@"Please provide file path containing site collection URLs.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                List<string> siteUrls = new List<string>();
                string[] values;
                try
                {
                    values = System.IO.File.ReadAllLines(inputFile);
                }
                catch (Exception ex)
                {
                    // A missing or unreadable file is reported and the fetch is abandoned, leaving
                    // the tree as it was.
                    MessageBox.Show(@"Unable to read the file containing site collection URLs. " + ex.Message, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                foreach (var line in values)
                {
                    if (!string.IsNullOrEmpty(line))
                        siteUrls.Add(line);
                }
                if (siteUrls.Count == 0)
                {
                    MessageBox.Show(@"Please provide file containing site collection URLs.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ProcessUrls(siteUrls);

            }
            else if ((bool)RdUrlFromTxt.IsChecked)
            {
                // Text source: exactly one URL is taken from the box. The trimmed text only
                // decides whether the box counts as empty.
                string inputUrl = TxtUrl.Text.Trim();

                if (string.IsNullOrEmpty(inputUrl))
                {
                    MessageBox.Show(@"Please provide site collection URL.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                List<string> siteUrls = new List<string> { TxtUrl.Text };
                ProcessUrls(siteUrls);
            }
            
        }

        //Function to populate tree with site 
        private void ProcessUrls(List<string> siteUrls)
        {
            //Cleanup the user name and password variable in case of scanning after authentication 
            Helper.userName = string.Empty;
            // Rebuilds Helper.scanSitesView from the given URLs through viewModel.GetSites and
            // shows it in the tree. Online fetches run on the UI thread. Other types first
            // validate the credentials and then fetch on a BackgroundWorker, so this method
            // returns before that tree appears. Typed exceptions thrown on the UI thread get
            // specific messages; worker exceptions reach RunWorkerCompleted instead.
            Helper.userDomain = string.Empty;
            Helper.password = string.Empty;
            // Getting sites leaves recovery mode, so the next Scan click starts a fresh workbook
            // and new counts.
            viewModel.IsRecovery = false;

            if (mainTree.Items.Count > 0)
            {
                mainTree.ItemsSource = null;
                mainTree.Items.Refresh();
            }

            var logger = Logger.Log;


            #region Data Fetch
            try
            {
                // The shared root node is emptied, checked and enabled before it is refilled. The
                // tree, SaveTreeView and the duplicate check-box syncing all use this same object.
                Helper.scanSitesView.Subsites.Clear();
                Helper.scanSitesView.IsSelected = true;
                Helper.scanSitesView.IsUserEnabled = true;

                // Cleanup result data grid.
                if (GDResults.Items.Count > 0)
                {
                    GDResults.ItemsSource = null;
                    GDResults.Items.Refresh();

                    GDScanPatter.ItemsSource = null;
                    GDScanPatter.Items.Refresh();

                    GDErrors.ItemsSource = null;
                    GDErrors.Items.Refresh();
                    ((TabItem)ScanResultsTab.Items[1]).Header = "Errors";
                }

                // The (bool) casts on IsChecked assume the box is not in its null, third state.
                bool fetchSubSites = (bool)ChkProcessSubSites.IsChecked;

                if (siteUrls == null || siteUrls.Count == 0)
                {
                    MessageBox.Show(@"Please provide site collection URL.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                //Reset the site deployment type to refresh DeploymentType variable
                _type = CboType.SelectedValue.ToString();

                // Online sites are fetched on the UI thread, so the window waits for GetSites. Any
                // errors it collected are joined one per line into a single message after the tree
                // is shown.
                if (_type == "Online")
                {
                    //Fetch data.
                    ProgressIndicator.IsBusy = true;
                    ProgressIndicator.BusyContent = @"Fetching sites for provided URIs. Please wait...";
                    viewModel.GetSites(siteUrls, _type, fetchSubSites);
                    ProgressIndicator.IsBusy = false;

                    DisplayTree();

                    if (viewModel.Errors.Count > 0)
                    {
                        string errorString = string.Empty;
                        foreach (var error in viewModel.Errors)
                        {
                            errorString += error.Message + Environment.NewLine;
                        }
                        MessageBox.Show(errorString, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }
                else
                {
                    // Credentials are checked before the worker starts. A true result means a
                    // message was already shown, so nothing is fetched.
                    if (ReadUserCredential())
                    { return; }

                    //Fetching data asynchronosly when the deployment type is "On-Premise".
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += (o, ea) =>
                    {
                        // GetSites runs on the worker thread; the tree and message boxes are
                        // touched only through Dispatcher.Invoke.
                        viewModel.GetSites(siteUrls, _type, fetchSubSites);

                        Dispatcher.Invoke(new Action(() =>
                        {
                            DisplayTree();

                            if (viewModel.Errors.Count > 0)
                            {
                                string errorString = string.Empty;
                                foreach (var error in viewModel.Errors)
                                {
                                    errorString += error.Message + Environment.NewLine;
                                }
                                // On any fetch error the password and the tree are cleared, so the
                                // next Scan finds no URLs until sites are fetched again.
                                TxtPassword.Password = string.Empty;
                                mainTree.ItemsSource = null;
                                mainTree.Items.Refresh();
                                MessageBox.Show(errorString, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }

                        }));
                    };

                    // Exceptions from GetSites or from the Dispatcher call arrive here in
                    // ea.Error, not in the catch blocks below.
                    worker.RunWorkerCompleted += (o, ea) =>
                    {
                        ProgressIndicator.IsBusy = false;
                        if (ea.Error != null)
                        {
                            MessageBox.Show(@"An application error occurred while fetching data. " + ea.Error.Message, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    };

                    ProgressIndicator.IsBusy = true;
                    ProgressIndicator.BusyContent = @"Connecting to site collection. Please wait...";
                    // Run background worker.
                    worker.RunWorkerAsync();

                    ProgressIndicator.IsBusy = true;
                }

            }
            catch (System.IndexOutOfRangeException)
            {
                // This exception is expected from ReadUserCredential when the user name has no
                // backslash: "user" splits into one part, so strSplit[1] fails. Both fields are
                // cleared and the format is asked for again.
                TxtUserName.Text = string.Empty;
                TxtPassword.Password = string.Empty;
                MessageBox.Show(@"Username provided is not in correct format. Please provide Domain\Username details again.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (System.ArgumentException ex)
            {
                // Each known exception type gets a short message and hides the overlay.
                // UriFormatException needs its own block because it does not derive from
                // ArgumentException.
                MessageBox.Show(@"An application error has occured: " + ex.Message, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                if (ProgressIndicator.IsBusy)
                    ProgressIndicator.IsBusy = false;
            }
            catch (System.ApplicationException ex)
            {
                MessageBox.Show(@"An application error occurred while fetching data. " + ex.Message, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                if (ProgressIndicator.IsBusy)
                    ProgressIndicator.IsBusy = false;
            }
            catch (System.UriFormatException ex)
            {
                MessageBox.Show(@"An application error has occured: " + ex.Message, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                if (ProgressIndicator.IsBusy)
                    ProgressIndicator.IsBusy = false;
            }
            catch (System.NullReferenceException)
            {
                MessageBox.Show(@"An application error has occured. Please check the URI provided", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                if (ProgressIndicator.IsBusy)
                    ProgressIndicator.IsBusy = false;
            }
            catch (Exception ex)
            {
                // Any other failure clears the password and the tree, hides the overlay and logs
                // the details under a fresh correlation id.
                TxtPassword.Password = string.Empty;
                mainTree.ItemsSource = null;
                if (ProgressIndicator.IsBusy)
                    ProgressIndicator.IsBusy = false;
                var correlationId = string.Format(CultureInfo.CreateSpecificCulture(@"en-US"), @"[UI Correlation Id : {0}]", Guid.NewGuid());
                var uiMessage = string.Format(CultureInfo.CreateSpecificCulture(@"en-US"), "\n\nError: An unexpected error occurred while fetching the data. {0}", correlationId);
                logger.Error(uiMessage, ex);

                var displayMessage = string.Format(CultureInfo.CreateSpecificCulture(@"en-US"), "An unexpected error occurred while scanning for the content. Please refer error log for {0}", correlationId);
                MessageBox.Show(displayMessage, @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            #endregion
        }

        private bool ReadUserCredential()
        {
            if ((bool)chkUserCredentials.IsChecked)
            {
                string userName = string.Empty;
                string userDomain = string.Empty;
                string password = string.Empty;


                #region credentials
                if (TxtUserName.Text != string.Empty)
                {
                    string[] strSplit = TxtUserName.Text.Split(@"\".ToCharArray());
                    userName = strSplit[1];
                    userDomain = strSplit[0];
                }
                else
                {
                    MessageBox.Show(@"Please provide Username (Domain\Username)", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return true;
                }

                if (TxtPassword.Password != string.Empty)
                {
                    password = TxtPassword.Password;
                }
                else
                {
                    MessageBox.Show(@"Please provide Password", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return true;
                }
                #endregion

                //checking whether the user name, password and domain values are blank or null
                if (userName != string.Empty && password != null && userDomain != string.Empty)
                {
                    Helper.userName = userName;
                    Helper.password = password;
                    Helper.userDomain = userDomain;
                }
                else
                {
                    TxtUserName.Text = string.Empty;
                    TxtPassword.Password = string.Empty;
                    MessageBox.Show(@"Username (Domain\Username) or Password is not in correct format. Please reenter.", @"Sharepoint Content Scanner - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return true;
                }
            }
            return false;
        }

        //Function to render Tree
        private void DisplayTree()
        {
            // Binds the tree only when the root has at least one subsite, wrapping the shared root
            // in a one-item list so it shows as the single top node. Otherwise the tree keeps its
            // current source, which ProcessUrls has already cleared.
            if (Helper.scanSitesView.Subsites.Count > 0)
            {
                List<SiteViewModel> model = new List<SiteViewModel>();
                model.Add(Helper.scanSitesView);
                mainTree.ItemsSource = model;

            }
        }
        //Function to save the user selected treeview
        private void SaveTreeView(SiteViewModel mainTreeNode)
        {
            // Serializes the given node with XmlSerializer to ScanSiteView.xml, replacing any
            // earlier copy. RecoverPreviousScan reads it back with a serializer for the same type
            // to rebuild the tree after a crash.
            if (File.Exists(@"ScanFiles\ScanSiteView.xml"))
                File.Delete(@"ScanFiles\ScanSiteView.xml");
            using (System.IO.StreamWriter f = new StreamWriter(@"ScanFiles\ScanSiteView.xml")
            )
            {
                XmlSerializer xs = new XmlSerializer(typeof(SiteViewModel));
                xs.Serialize(f, mainTreeNode);
                f.Flush();
            }
        }
        //Method to save the scan result excel.
        private void DisplayExcelFileDetails(string excelFileName)
        {
            try
            {
                // Copies the workbook path to the clipboard. On Yes, Process.Start on the path
                // hands the file to the program the system associates with it. Failures such as a
                // busy clipboard or no associated program are shown rather than thrown.
                System.Windows.Clipboard.SetText(excelFileName);

                if (System.Windows.MessageBox.Show(string.Format("File is saved at {0}. Path is also copied to clipboard. {1}{1}Would you like to view result data now?", excelFileName, Environment.NewLine), "Save Results", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                {
                    ProgressIndicator.IsBusy = true;
                    ProgressIndicator.BusyContent = @"Generating excel file. Please wait...";
                    Process.Start(excelFileName);
                    ProgressIndicator.IsBusy = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("An error occured during the operation. Please try again.{0}Error: {1}", Environment.NewLine, ex.Message), @"Save File - Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Opens the clicked link in a grid cell. The cast expects the event to come from a
        /// Hyperlink that has a NavigateUri.
        /// </summary>
        private void DgHyperlinkClick(object sender, RoutedEventArgs e)
        {
            var l = (Hyperlink)e.OriginalSource;
            Process.Start(l.NavigateUri.AbsoluteUri);
        }

        /// <summary>
        /// Makes the expanders act as an accordion: expanding one closes the other three.
        /// </summary>
        private void Expander_OnExpanded(object sender, RoutedEventArgs e)
        {
            Expander source = e.Source as Expander;
            if (source != null)
            {
                ControlExpanderVisibility(source.Name);
            }
        }

        /// <summary>
        /// Only the expander whose name matches stays open; any other name closes all four.
        /// </summary>
        private void ControlExpanderVisibility(string controlName)
        {
            ExpanderDeploymentType.IsExpanded = controlName == "ExpanderDeploymentType";
            ExpanderFileExt.IsExpanded = controlName == "ExpanderFileExt";
            ExpanderRegEx.IsExpanded = controlName == "ExpanderRegEx";
            ExpanderSiteCollection.IsExpanded = controlName == "ExpanderSiteCollection";
        }

        /// <summary>
        /// Lets the user pick a .txt file of site collection URLs and puts its path in the file
        /// box. Cancelling leaves the box unchanged.
        /// </summary>
        private void BtnBrowse_OnClick(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { DefaultExt = @".txt", Filter = @"Text documents (.txt)|*.txt" };

            // Display OpenFileDialog by calling ShowDialog method 
            var result = dlg.ShowDialog();

            // Get the selected file name and display in a TextBox 
            if ((bool)result == true)
            {
                string fileName = dlg.FileName;
                TxtUrlFromFile.Text = fileName;
            }
        }

        /// <summary>
        /// Shows only the input panel of the checked URL source.
        /// </summary>
        private void ToggleButton_OnChecked(object sender, RoutedEventArgs e)
        {
            PanelUrlFromText.Visibility = (bool)RdUrlFromTxt.IsChecked ? Visibility.Visible : Visibility.Collapsed;
            PanelUrlFromFile.Visibility = (bool)RdUrlFromFile.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Writes ScanSettings.txt as one "Label :value" line per setting, with one RegEx or FileEx
        /// line per checked item; RecoverPreviousScan parses it at the first colon. The password is
        /// never written, only a line saying credentials were given when all three Helper fields
        /// are non-empty. Each call rebuilds the file from scratch.
        /// </summary>
        private void SaveScanSettings(int totalSitesCount, int successfulSitesCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Deployment Type :" + CboType.SelectedValue.ToString());
            sb.AppendLine("URL Source :" + ((bool)RdUrlFromTxt.IsChecked ? "Text" : "File"));
            sb.AppendLine("Site Collection URL/Text File Path :" + ((bool)RdUrlFromTxt.IsChecked ? TxtUrl.Text.Trim() : TxtUrlFromFile.Text.Trim()));
            sb.AppendLine("Process Sub Sites :" + ((bool)ChkProcessSubSites.IsChecked).ToString());
            foreach (var item in ListRegEx.Items)
            {
                RegExViewModel model = item as RegExViewModel;
                if (model != null && model.IsSelected)
                {
                    // Pattern and name are joined by a hyphen and split back at the last hyphen. A
                    // pattern may contain hyphens but a name must not: "a-b-Name" reads back as
                    // pattern "a-b" and name "Name".
                    sb.AppendLine("RegEx :" + model.Pattern + "-" + model.Name);
                }
            }

            if (!string.IsNullOrEmpty(TxtRegEx.Text.Trim()))
            {
                sb.AppendLine("RegEx :" + TxtRegEx.Text.Trim() + "-Custom");
            }

            foreach (var item in ComboFileExtension.Items)
            {
                FileExtensionViewModel model = item as FileExtensionViewModel;
                if (model != null && model.IsSelected)
                {
                    sb.AppendLine("FileEx :" + model.FileExtension + "-" + model.Name);
                }
            }

            if (Helper.userName != string.Empty && Helper.userDomain != string.Empty && Helper.password != string.Empty)
            {
                sb.AppendLine("User credentials provided :  True");
            }
            // ButtonClickScan passes the number of top-level tree items and 0 here. Recovery shows
            // its own restored counts instead of these two values.
            sb.AppendLine("Total Sites Count :" + totalSitesCount);
            sb.AppendLine("Successfully Scanned Sites Count :" + successfulSitesCount);
            sb.AppendLine("Excel File Name :" + viewModel.ExcelFileName);

            if (File.Exists(@"ScanFiles\ScanSettings.txt"))
                File.Delete(@"ScanFiles\ScanSettings.txt");

            File.AppendAllText(@"ScanFiles\ScanSettings.txt", sb.ToString());
        }

        /// <summary>
        /// Runs once at startup. It finds sites left unscanned by an interrupted run, restores that
        /// run's counts, settings, pattern totals and errors from ScanFiles, and asks whether to
        /// rescan. Yes puts the window into recovery mode with only the failed sites selectable. No
        /// deletes the leftover files and zeroes the carried counts. Without
        /// ToBeScannedSitesList.txt it returns at once.
        /// </summary>
        private void RecoverPreviousScan()
        {
            List<string> FailedSites = new List<string>();

            //Compare possible scenarios where the tool has failed in between to benefit and
            //get an option to rescan the sites whose scan has failed..
            if (File.Exists(@"ScanFiles\ToBeScannedSitesList.txt") && File.Exists(@"ScanFiles\SuccessfullyScannedSitesList.txt"))
            {
                //Get Results when Scan has failed any time before completing the scan for all sites.
                string[] ToBeScannedList = File.ReadAllLines(@"ScanFiles\ToBeScannedSitesList.txt");
                string[] ScannedList = File.ReadAllLines(@"ScanFiles\SuccessfullyScannedSitesList.txt");
                // Failed sites are the ones listed to scan but not recorded as scanned, compared
                // by exact text: to-scan A, B, C with scanned A gives B and C. Except also drops
                // repeated lines.
                FailedSites = ToBeScannedList.Except(ScannedList).ToList();

                // Both lists are deleted at once; ButtonClickScan writes the to-scan list again
                // from the rebuilt tree.
                File.Delete(@"ScanFiles\ToBeScannedSitesList.txt");
                File.Delete(@"ScanFiles\SuccessfullyScannedSitesList.txt");
            }
            else if (File.Exists(@"ScanFiles\ToBeScannedSitesList.txt"))
            {
                //When the tool completes scanning for all sites but failed to clean the sitelist.
                FailedSites = File.ReadAllLines(@"ScanFiles\ToBeScannedSitesList.txt").ToList();
                File.Delete(@"ScanFiles\ToBeScannedSitesList.txt");
            }
            else
                return;



            // If every listed site was scanned, nothing more happens and the other progress files
            // stay as they are.
            if (FailedSites.Count > 0)
            {
                // Builds the text of the summary dialog while parsing, and collects the saved
                // patterns and extensions so they can be matched against the lists later.
                StringBuilder ScanSettingText = new StringBuilder();
                var RegExSettings = new BindingList<RegExViewModel>();
                var FileExtSettings = new BindingList<FileExtensionViewModel>();
                var _deploymentType = String.Empty;
                var _urlsource = String.Empty;
                var _urlpath = String.Empty;
                bool _processSubSites = false;
                bool _showRegEx = false;
                bool _showFileExtensions = false;

                if (File.Exists(@"ScanFiles\SitesScannedSummary.txt"))
                {
                    var summaryfile = File.ReadAllLines(@"ScanFiles\SitesScannedSummary.txt");
                    foreach (var line in summaryfile)
                    {
                        // Each line is "count,label". Splitting into at most two parts keeps any
                        // comma inside the label. A count that does not parse leaves 0, because
                        // TryParse sets its out value to 0 on failure.
                        var pair = line.Split(",".ToCharArray(), 2);

                        if (pair[1] == "No. of sites selected for scan")
                        {
                            int.TryParse(pair[0], out _prerecoveryselectedsites);
                            viewModel.PreviousSelectedSites = _prerecoveryselectedsites;
                        }
                        else if (pair[1] == "No. of sites scanned")
                        {
                            int.TryParse(pair[0], out _prerecoveryscannedsites);
                            viewModel.PreviousScannedSites = _prerecoveryscannedsites;
                        }
                        // The file is deleted on the first pass. The lines are already in memory,
                        // so the loop still reads all of them, and deleting a file that is already
                        // gone does nothing.
                        File.Delete(@"ScanFiles\SitesScannedSummary.txt");
                    }

                }

                if (File.Exists(@"ScanFiles\ScanSettings.txt"))
                {
                    string[] lines = File.ReadAllLines(@"ScanFiles\ScanSettings.txt");
                    int pos = 0;
                    foreach (string settings in lines)
                    {
                        // For every label matched below, the first colon is the label's own, so
                        // values with colons of their own keep them: "Excel File Name :C:\x.xlsx"
                        // gives "C:\x.xlsx".
                        pos = settings.IndexOf(":");
                        if (settings.StartsWith("Deployment Type :"))
                        {
                            // Values are taken from just after the colon with no trimming.
                            // SaveScanSettings writes no space there, so "Deployment Type :Online"
                            // gives "Online", which matches the combo value.
                            _deploymentType = settings.Substring(pos + 1, settings.Length - pos - 1);
                            ScanSettingText.AppendLine("Deployment Type : " + _deploymentType);
                        }
                        else if (settings.StartsWith("URL Source :"))
                        {
                            _urlsource = settings.Substring(pos + 1, settings.Length - pos - 1);
                            ScanSettingText.AppendLine("URL Source : " + _urlsource);
                        }
                        else if (settings.StartsWith("Site Collection URL/Text File Path :"))
                        {
                            _urlpath = settings.Substring(pos + 1, settings.Length - pos - 1);
                            ScanSettingText.AppendLine("Site Collection URL/Text File Path : " + _urlpath);
                        }
                        else if (settings.StartsWith("Process Sub Sites :"))
                        {
                            // Convert.ToBoolean reads the True or False text that SaveScanSettings
                            // wrote from a bool.
                            _processSubSites = Convert.ToBoolean(settings.Substring(pos + 1, settings.Length - pos - 1));
                            ScanSettingText.AppendLine("Process Sub Sites : " + _processSubSites.ToString());
                        }
                        else if (settings.StartsWith("RegEx :"))
                        {
                            if (!_showRegEx)
                            {
                                ScanSettingText.AppendLine("Selected Regular Extensions : ");
                                _showRegEx = true;
                            }

                            var _headers = settings.Substring(pos + 1, settings.Length - pos - 1);
                            var valuepos = _headers.LastIndexOf("-");
                            ScanSettingText.AppendLine(_headers);
                            var model = new RegExViewModel();
                            // Split at the last hyphen, mirroring SaveScanSettings. A restored
                            // item is used only to match a list entry by both pattern and name.
                            model.Pattern = _headers.Substring(0, valuepos);
                            model.Name = _headers.Substring(valuepos + 1, _headers.Length - valuepos - 1);
                            model.IsSelected = true;
                            RegExSettings.Add(model);

                        }
                        else if (settings.StartsWith("FileEx :"))
                        {
                            if (!_showFileExtensions)
                            {
                                ScanSettingText.AppendLine("Selected File Extensions : ");
                                _showFileExtensions = true;
                            }

                            var _headers = settings.Substring(pos + 1, settings.Length - pos - 1);
                            var valuepos = _headers.LastIndexOf("-");
                            ScanSettingText.AppendLine(_headers);
                            var model = new FileExtensionViewModel();
                            model.FileExtension = _headers.Substring(0, valuepos);
                            model.Name = _headers.Substring(valuepos + 1, _headers.Length - valuepos - 1);
                            model.IsSelected = true;
                            FileExtSettings.Add(model);

                        }
                        else if (settings.StartsWith("User credentials provided :"))
                        {
                            ScanSettingText.AppendLine("User provided credentials for connecting to the scan sites");
                            // Only the fact that credentials were used is stored. This flag makes
                            // ButtonClickScan ask for them again before rescanning.
                            RecoveryModeUserCredentials = true;
                        }
                        else if (settings.StartsWith("Total Sites Count :"))
                        {
                            // The count lines in this file are not read; the dialog shows the
                            // counts restored from SitesScannedSummary.txt instead.
                            ScanSettingText.AppendLine("Scan Initiated Sites Count : " + _prerecoveryselectedsites.ToString());
                        }
                        else if (settings.StartsWith("Successfully Scanned Sites Count :"))
                        {
                            ScanSettingText.AppendLine("Successfully Scanned Sites Count : " + _prerecoveryscannedsites.ToString());
                        }
                        else if (settings.StartsWith("Excel File Name :"))
                        {
                            // Restoring the workbook path lets the recovered scan add to the same
                            // Excel file instead of creating a new one.
                            viewModel.ExcelFileName = settings.Substring(pos + 1, settings.Length - pos - 1);
                        }

                    }
                }
                // No is the default button of this question, and choosing No discards the
                // interrupted run.
                if (MessageBox.Show("Content Scanner found a failed scan. Here is the summary of the settings and other details." + Environment.NewLine
                    + Environment.NewLine + ScanSettingText + Environment.NewLine + "Would you like to re-scan the failed sites."
                    , "Failed Scan Summary", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    // Recovery mode makes ButtonClickScan reuse the saved workbook and counts and
                    // walk the rebuilt tree from its root.
                    viewModel.IsRecovery = true;
                    ProgressIndicator.IsBusy = true;
                    ProgressIndicator.BusyContent = @"Fetching the scan failed sites to re-scan...";
                    var siteViewModel = new List<SiteViewModel>();

                    foreach (var site in FailedSites)
                    {
                        var sitemodel = new SiteViewModel();
                        sitemodel.IsSelected = true;
                        sitemodel.SitePath = site;
                        siteViewModel.Add(sitemodel);
                    }
                    var Recovery = new List<SiteViewModel>();
                    // The tree saved before the interrupted scan is read back and becomes the
                    // shared root, so check-box syncing and the next SaveTreeView work on it.
                    using (FileStream stream = File.OpenRead(@"ScanFiles\ScanSiteView.xml"))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(SiteViewModel));
                        Recovery.Add((SiteViewModel)xs.Deserialize(stream));
                    }
                    Helper.scanSitesView = Recovery[0];
                    // Nodes not in the failed list are unchecked and disabled; failed nodes keep
                    // their saved checked state, so only they are picked up by the rescan.
                    mainTree.ItemsSource = BuildTreeForRecoverySites(Recovery, FailedSites);

                    // Each list pattern is checked only if a saved entry matches both its pattern
                    // and its name. A saved Custom entry, if there is one, goes back into the
                    // custom box.
                    foreach (var VM in viewModel.RegExes)
                    {
                        VM.IsSelected = false;
                        foreach (var VMSETTINGS in RegExSettings)
                        {
                            if ((VM.Pattern == VMSETTINGS.Pattern) && (VM.Name == VMSETTINGS.Name))
                                VM.IsSelected = true;

                            if (VMSETTINGS.Name.ToLower() == "custom")
                                TxtRegEx.Text = VMSETTINGS.Pattern;
                        }
                    }

                    // Extensions are restored the same way, matched on both extension and name.
                    foreach (var VM in viewModel.FileExtensions)
                    {
                        VM.IsSelected = false;
                        foreach (var VMSETTINGS in FileExtSettings)
                        {
                            if ((VM.FileExtension == VMSETTINGS.FileExtension) && (VM.Name == VMSETTINGS.Name))
                                VM.IsSelected = true;
                        }
                    }

                    // Setting the combo here lets ButtonClickScan, whose _type is still empty,
                    // read the saved deployment type.
                    CboType.SelectedValue = _deploymentType;

                    //Get Previous Scan Pattern List and Count
                    if (File.Exists(@"ScanFiles\PatternSummary.txt"))
                    {
                        // Pattern totals are read as value,key and loaded into the shared summary
                        // so the rescan continues from them. The file is deleted here and written
                        // again by ButtonClickScan.
                        var patternsummaryfile = File.ReadAllLines(@"ScanFiles\PatternSummary.txt");
                        foreach (var line in patternsummaryfile)
                        {
                            var pair = line.Split(",".ToCharArray(), 2);
                            Helper.scanPatternSummary.Add(new SummaryInfo() { Key = pair[1], Value = pair[0] });
                        }
                        File.Delete(@"ScanFiles\PatternSummary.txt");
                    }

                    // Saved errors are loaded but the file is kept. ButtonClickScan writes it only
                    // when it is absent, so the file keeps the first run's list.
                    if (File.Exists(@"ScanFiles\ErrorSummary.txt"))
                    {
                        var errorsummaryfile = File.ReadAllLines(@"ScanFiles\ErrorSummary.txt");
                        foreach (var error in errorsummaryfile)
                        {
                            _prerecoveryErrors.Add(new ErrorInfo(error));
                        }
                    }

                    // Neither URL source is marked, because the tree now comes from the saved file
                    // rather than from Get Sites.
                    RdUrlFromFile.IsChecked = false;
                    RdUrlFromTxt.IsChecked = false;
                    // When credentials were used, their fields are shown and Get Sites is hidden
                    // until ButtonClickScan accepts the credentials again.
                    if (RecoveryModeUserCredentials)
                    {
                        chkUserCredentials.IsChecked = true;
                        BtnGetSites.Visibility = System.Windows.Visibility.Hidden;
                    }
                    ComboFileExtension.ItemsSource = viewModel.FileExtensions;
                    // Opens the site section so the user sees the rebuilt tree.
                    ControlExpanderVisibility("ExpanderSiteCollection");
                    ProgressIndicator.IsBusy = false;



                }
                else
                {
                    // Declining clears every remaining progress file and carried count, so the
                    // next scan starts fresh.
                    if (File.Exists(@"ScanFiles\PatternSummary.txt"))
                        File.Delete(@"ScanFiles\PatternSummary.txt");

                    if (File.Exists(@"ScanFiles\ScanSiteView.xml"))
                        File.Delete(@"ScanFiles\ScanSiteView.xml");

                    if (File.Exists(@"ScanFiles\ScanSettings.txt"))
                        File.Delete(@"ScanFiles\ScanSettings.txt");

                    if (File.Exists(@"ScanFiles\SitesScannedSummary.txt"))
                        File.Delete(@"ScanFiles\SitesScannedSummary.txt");

                    if (File.Exists(@"ScanFiles\ErrorSummary.txt"))
                        File.Delete(@"ScanFiles\ErrorSummary.txt");
                    _prerecoveryscannedsites = 0;
                    _prerecoveryselectedsites = 0;
                    viewModel.PreviousSelectedSites = 0;
                    viewModel.PreviousScannedSites = 0;
                    _prerecoveryErrors.Clear();
                }



            }

        }
        /// <summary>
        /// Walks the tree recursively and unchecks and disables every node whose path is not among
        /// the failed sites, compared case-insensitively. The nodes are changed in place and the
        /// same sequence is returned, so the caller can bind the result directly.
        /// </summary>
        private static IEnumerable<SiteViewModel> BuildTreeForRecoverySites(IEnumerable<SiteViewModel> siteModel, List<string> failedSites)
        {
            foreach (var item in siteModel)
            {
                if (!failedSites.Contains(item.SitePath, StringComparer.OrdinalIgnoreCase))
                {
                    item.IsSelected = false;
                    item.IsUserEnabled = false;

                }
                BuildTreeForRecoverySites(item.Subsites, failedSites);
            }
            return siteModel;

        }

        /// <summary>
        /// Unchecking the credentials box empties both fields and the stored user name and
        /// password; the stored domain is left as it was.
        /// </summary>
        private void chkUserCredentials_Unchecked(object sender, RoutedEventArgs e)
        {
            TxtUserName.Text = string.Empty;
            TxtPassword.Password = string.Empty;
            Helper.userName = string.Empty;
            Helper.password = string.Empty;
        }

        /// <summary>
        /// The check box content is taken as the site path. Unchecking one box unchecks every node
        /// in the tree with the same path, ignoring case, so a site shown under more than one
        /// parent stays consistent.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as System.Windows.Controls.CheckBox;
            string sitename = checkBox.Content.ToString();
            SetDuplicateSiteState(sitename.ToLower(), Helper.scanSitesView.Subsites, false);
        }

        /// <summary>
        /// Searches the whole subtree without stopping at the first match, and sets the given state
        /// on every node whose lowercased path equals the lowercased name passed in.
        /// </summary>
        private void SetDuplicateSiteState(string selectedSiteNode, CustomObservableCollection<SiteViewModel> subsiteCollection, bool checkState)
        {
            foreach (var subsiteNode in subsiteCollection)
            {
                if (subsiteNode.SitePath.ToLower() == selectedSiteNode)
                    subsiteNode.IsSelected = checkState;
                SetDuplicateSiteState(selectedSiteNode, subsiteNode.Subsites, checkState);
            }
        }

        /// <summary>
        /// Works like CheckBox_Unchecked in reverse: checking a site checks every node in the tree
        /// with the same path.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as System.Windows.Controls.CheckBox;
            string sitename = checkBox.Content.ToString();
            SetDuplicateSiteState(sitename.ToLower(), Helper.scanSitesView.Subsites, true);
        }


    }
}
