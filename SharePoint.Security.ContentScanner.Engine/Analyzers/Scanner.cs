/*
 * Scans one SharePoint site at a time for text patterns. Scan opens a client context and reads the
 * site's lists that are not hidden. ParallelProcessing then runs GetFiles on each list in
 * parallel, and FetchAndSearchFile downloads each root-folder file with a selected extension to a
 * temp file, scans it with a scanner chosen by extension and tags the hits with the file's
 * permissions. Hits and errors for the current site collect in ScanResultsForSite and
 * ErrorListForSite under locks, while Errors keeps errors across calls. After each site,
 * WriteScanResultToFile writes and empties both lists, and Scan rewrites the summary text files
 * under ScanFiles, a path relative to the working directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using System.IO;
using System.Net;
using SharePoint.Security.DocHelpers.ExportFormats;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using Microsoft.SharePoint.Client;
using MSDN.Samples.ClaimsAuth;
using log4net;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public class Scanner

    {
         /// <summary>
         /// Counts sites whose Scan found at least one list; it goes up once per such call and is
         /// added to previousScannedSites in SitesScannedSummary.txt.
         /// </summary>
         public int sitesSuccessfullyScanned;
         /// <summary>
         /// Set by callers and not read in this class; previousScannedSites and
         /// totalSitesSelectedForScan are only read, when writing the site summary.
         /// </summary>
         public int previousSelectedSites;
         public int previousScannedSites;
         public int totalSitesSelectedForScan;


        /// <summary>
        /// Hits and errors for the site being scanned. Both are filled from parallel workers under
        /// lock and are emptied by WriteScanResultToFile, so a Scanner must run one Scan at a time.
        /// </summary>
        private List<ScanResult> ScanResultsForSite;
        private List<ErrorInfo> ErrorListForSite;

        /// <summary>
        /// Errors from every Scan on this instance; nothing here clears it.
        /// </summary>
        public List<ErrorInfo> Errors { get; set; }

        public Scanner()
        {
            Errors = new List<ErrorInfo>();
            ScanResultsForSite = new List<ScanResult>();
            ErrorListForSite = new List<ErrorInfo>();
        }

        /// <summary>
        /// The entry point to the scanning process for the site, with list of pattern strings,  list of Libraries and filetypes to scan.
        /// </summary>
        /// <param name="site"></param>
        /// <param name="patterns"></param>
        /// <param name="fileExtns"></param>
        public void Scan(string site, List<Pattern> patterns, List<SelectedFileExtension> fileExtns, string type, string scanFileName)
        {
            // Declared outside the using block so that the summary step after the context is
            // disposed can still tell whether any list was found.
            int libsCount = 0;

            using (var ctx = Helper.GetClientContext(site.Trim(), type))
            {
                // Errors in GetLibraries are recorded and give an empty list, so a site that
                // cannot be read skips scanning but still reaches WriteScanResultToFile.
                var libs = GetLibraries(ctx);
                //should hold only documents to scan
                var filesToScan = new ConcurrentBag<SPFileToScan>();

                libsCount = libs.Count;

                if (libsCount != 0)
                {
                    ParallelProcessing(site, patterns, fileExtns, type, libs, filesToScan);
                }

            }
            // Runs even when no list was found, so errors recorded by GetLibraries still reach the
            // workbook and ErrorSummary.txt.
            WriteScanResultToFile(scanFileName);
            // Only sites with at least one list count as successfully scanned and refresh the
            // summary files.
            if (libsCount > 0)
            {
                System.IO.File.AppendAllText("ScanFiles\\SuccessfullyScannedSitesList.txt", site.Trim() + System.Environment.NewLine);
                sitesSuccessfullyScanned++;
                // SitesScannedSummary.txt is deleted and rewritten, so it always holds the latest
                // running totals. For example, 3 sites scanned in this run plus 5 from before
                // gives the line "8,No. of sites scanned".
                if (System.IO.File.Exists("ScanFiles\\SitesScannedSummary.txt"))
                    System.IO.File.Delete("ScanFiles\\SitesScannedSummary.txt");
                System.IO.File.AppendAllText("ScanFiles\\SitesScannedSummary.txt", (this.sitesSuccessfullyScanned + this.previousScannedSites).ToString() + ",No. of sites scanned" + System.Environment.NewLine); 
                System.IO.File.AppendAllText("ScanFiles\\SitesScannedSummary.txt", (this.totalSitesSelectedForScan).ToString() + ",No. of sites selected for scan" + System.Environment.NewLine); 
                // PatternSummary.txt is rebuilt from the shared Helper.scanPatternSummary, which
                // AppendToSummaryData has already updated during WriteScanResultToFile, as
                // "count,pattern" lines.
                if (System.IO.File.Exists("ScanFiles\\PatternSummary.txt"))
                    System.IO.File.Delete("ScanFiles\\PatternSummary.txt");
                foreach (SummaryInfo info in Helper.scanPatternSummary)
                {
                    System.IO.File.AppendAllText("ScanFiles\\PatternSummary.txt", info.Value.ToString() + "," + info.Key.ToString() + System.Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Adds this site's hit counts per pattern to the static Helper.scanPatternSummary, whose
        /// counts are stored as strings. For example, a pattern already at "4" with 3 new hits
        /// becomes "7"; a pattern not yet listed is added with "3".
        /// </summary>
        private void AppendToSummaryData()
        {
            ILog log = Logger.Log;
            // Distinct patterns among this site's hits, taking the first hit of each group, so
            // every pattern is counted once.
            var patterns = ScanResultsForSite.GroupBy(a=>a.Pattern).Select(g=>g.First().Pattern).ToList();
            // iterate through all found patterns for all pattern summary instance 
          
            foreach (var pattern in patterns)
            {
                // countThePattern set to count of pattern in site scanned
                int countThePattern = ScanResultsForSite.Count(c=>c.Pattern.Equals(pattern));
                // In the summary if the the found pattern is there then set the found count to exising value and update in the list
                if (Helper.scanPatternSummary.Any(x => x.Key == pattern))
                {
                    // Every entry with a matching key is updated, so a key listed twice would get
                    // the count added to each entry.
                    foreach (SummaryInfo info in Helper.scanPatternSummary)
                    {
                        if (info.Key == pattern)
                        {
                            int toSummaryCount = 0;
                            // A stored value that is not an integer is logged and left unchanged,
                            // and this site's count for it is dropped.
                            if (Int32.TryParse(info.Value, out toSummaryCount))
                            {
                                toSummaryCount += countThePattern;
                                info.Value = toSummaryCount.ToString();
                            }
                            else
                            {
                                log.Error(string.Format("Error while writting to Pattern Summary data: Failed to convert {0} value to integer.", info.Key));
                                //do not add to the error list as errors in this method are not to be given to the user in the excel file.
                            }
                        }
                    }
                }// If the Found pattern is not in the summary list then add it to the list 
                else
                {
                    Helper.scanPatternSummary.Add(new SummaryInfo { Key = pattern, Value = countThePattern.ToString() });
                }
            }
        }

        private void SequentialProcessing(string site, List<Pattern> patterns, List<SelectedFileExtension> fileExtns, string type, List<string> libraries, ConcurrentBag<SPFileToScan> filesToScan)
        {
            foreach (string currentLibrary in libraries)
            {
            }

            // Failures here go only to Errors, not to ErrorListForSite, so they reach neither the
            // workbook nor ErrorSummary.txt.
            foreach (var file in filesToScan.ToList())
            {
                try
                {
                    FetchAndSearchFile(file, patterns, type, site.Trim());
                }
                catch (Exception ex)
                {
                    Errors.Add(new ErrorInfo(string.Format("Failed to scan file {0}. Error: {1}", file, ex.Message)));
                }
            }
        }

        /// <summary>
        /// Each list is handled on its own worker. A failure for one list is recorded, and the
        /// other lists carry on.
        /// </summary>
        private void ParallelProcessing(string site, List<Pattern> patterns, List<SelectedFileExtension> fileExtns, string type, List<string> libraries, ConcurrentBag<SPFileToScan> filesToScan)
        {
            Parallel.ForEach(libraries, currentLibrary =>
                                            {
                                                try
                                                {

                                                    GetFiles(site.Trim(), currentLibrary, fileExtns, filesToScan, type, site, patterns);                        
                                                }
                                                catch (Exception ex)
                                                {
                                                    var error = new ErrorInfo(string.Format("Failed to process library {0}. Error: {1}", currentLibrary, ex.Message));
                                                    // ErrorListForSite serves as the lock for both
                                                    // lists, since Errors is also written from several
                                                    // workers.
                                                    lock (ErrorListForSite)
                                                    {
                                                        ErrorListForSite.Add(error);
                                                        Errors.Add(error);
                                                    }
                                                }
                                            }
                         );
            return;
        }

        /// <summary>
        /// Opens its own client context for the list, so parallel workers don't share one context.
        /// It loads only the files in the list's root folder, not those in subfolders, and scans
        /// the selected ones in parallel within this worker.
        /// </summary>
        private void GetFiles(string url, string currentLibrary, List<SelectedFileExtension> fileExtns, ConcurrentBag<SPFileToScan> filesToScan, string type, string site, List<Pattern> patterns)
        {
            using (var ctx = Helper.GetClientContext(url.Trim(), type))
            {
                var list = ctx.Web.Lists.GetByTitle(currentLibrary);
                ctx.Load(list);
                // The list has to be loaded before its RootFolder.Files can be requested and
                // loaded by the second ExecuteQuery.
                ctx.ExecuteQuery();

                FileCollection spDocuments = list.RootFolder.Files;
                ctx.Load(spDocuments);
                ctx.ExecuteQuery();
                Parallel.ForEach(spDocuments,
                    (file) =>
                    {
                        // Files whose extension is not both supported by Helper.CanScanDocument
                        // and selected are skipped without an error.
                        if (Helper.CanScanDocument(file.Name, fileExtns))
                        {
                           
                            // Absolute URL built from the context's server part and the file's
                            // server-relative path; FetchAndSearchFile downloads it over HTTP.
                            string fileUrl = file.GetFileUrl();   
                            SPFileToScan currentFile = new SPFileToScan
                            {
                                FileObj = file,
                                URL = fileUrl
                            };
                            try
                            {
                                FetchAndSearchFile(currentFile,patterns,type,site.Trim());
                            }
                            catch (Exception ex)
                            {
                                // A failure for one file is recorded with its URL, and the other
                                // files in the list are still scanned.
                                var error = new ErrorInfo(string.Format("Failed to scan file {0}. Error: {1}", fileUrl, ex.Message));
                                lock (ErrorListForSite)
                                {
                                    ErrorListForSite.Add(error);
                                    Errors.Add(error);
                                }
                            }
                        }
                    });
            }
        }

  

        /// <summary>
        /// Gets the List of libraries in the SP site
        /// </summary>
        /// <param name="ctx"></param>
        /// <returns></returns>
        public List<string> GetLibraries(ClientContext ctx)
        {
            List<string> lists = new List<string>();

            try
            {
                Web web = ctx.Web;
                // Only the Title of each list is loaded, and lists with Hidden set are left out.
                // Every remaining list is treated as a library to scan.
                var query = from l in web.Lists.Include(l => l.Title)
                            where l.Hidden == false
                            select l;
                IEnumerable<List> results = ctx.LoadQuery(query);
                ctx.ExecuteQuery();
                foreach (List oList in results)
                {
                    lists.Add(oList.Title);
                }
                return lists;
            }
            catch (WebException we)
            {
                // Reports the URL that actually failed when the server answered, and otherwise the
                // context URL.
                string failedUrl = we.Response != null ? we.Response.ResponseUri.ToString() : ctx.Url;
                var error = new ErrorInfo(string.Format("Failed to get libraries for {0}. {1}. Please check credentials provided and retry.", failedUrl, we.Message));
                // No lock is taken here because Scan calls this before any parallel work starts.
                this.ErrorListForSite.Add(error);
                this.Errors.Add(error);
                return lists;
            }
            catch (Exception e)
            {
                // Any other failure is recorded with its bare message and, like the case above,
                // gives an empty list.
                var error = new ErrorInfo(e.Message);
                ErrorListForSite.Add(error);
                Errors.Add(error);
                return lists;
            }
        }

        /// <summary>
        /// Method to fetch file from the Document Library based on the URL, save to local temp folder, create new object, scan it and then delete it from the Temp location.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="url"></param>
        private void FetchAndSearchFile(SPFileToScan spFileToScan, List<Pattern> patterns, string type, string siteUrl)
        {
            ILog log = Logger.Log;
            // Inputs are checked before any network call. The ArgumentExceptions thrown here are
            // caught and recorded per file by the caller.
            if (patterns == null || patterns.Count == 0)
            {
                throw new ArgumentException("Search string is either null or empty");
            }

            if (string.IsNullOrEmpty(spFileToScan.URL))
            {
                throw new ArgumentException("URL is either null or empty");
            }

            // The temp file name and the scanner choice both come from the last segment of the
            // URL, for example "plan.docx".
            string currentDocumentName = Path.GetFileName(spFileToScan.URL);
            if (string.IsNullOrEmpty(currentDocumentName))
            {
                throw new ArgumentException(string.Format("Filename is not found using url [{0}]", spFileToScan.URL));
            }

            var req = (HttpWebRequest)HttpWebRequest.Create(spFileToScan.URL);
            // The claims cookie is sent when one is set, and the process's default credentials are
            // sent as well.
            if (ClaimClientContext.AuthCookie != null)
            {
                req.CookieContainer = new CookieContainer();
                req.CookieContainer.Add(ClaimClientContext.AuthCookie);
            }
            req.Credentials = CredentialCache.DefaultCredentials;
            // HttpWebRequest.Timeout is in milliseconds.
            req.Timeout = 1000000000;
            req.AllowWriteStreamBuffering = false;

            log.Info(string.Format("Started fetching the File {0} from the Sharepoint site at {1}", spFileToScan.URL, DateTime.Now.ToString()));
            // Throws WebException on HTTP errors such as 401 or 404; the caller records it as a
            // failed file.
            var resp = (HttpWebResponse)req.GetResponse();


            // Getting the stream for SP file
            Stream stream = resp.GetResponseStream();
            log.Info(string.Format("Completed fetching the File {0} from the Sharepoint site at {1}", spFileToScan.URL, DateTime.Now.ToString()));

            log.Info(string.Format("Started writing the File {0} to the disk at {1}", spFileToScan.URL, DateTime.Now.ToString()));
            //copy the stream to HDD Local
            string tempFileName = string.Format(@"{0}_{1}_{2}", Path.GetTempPath(), Guid.NewGuid(), currentDocumentName);


            //Save the SP file into local HDD
            FileStream outputStream = new FileStream(tempFileName, FileMode.Create);
            // The body is copied 256 bytes at a time until Read returns 0.
            int BUFFER = 256;
            byte[] bytesIn = new byte[BUFFER];

            //Writing to the Filestream via reader.
            int bufferBytesCount;

            // The temp name holds a new GUID, so parallel downloads of files with the same name
            // don't clash.
            try
            {
                if (stream != null)
                {
                    bufferBytesCount = stream.Read(bytesIn, 0, bytesIn.Length);
                    while (bufferBytesCount > 0)
                    {
                        outputStream.Write(bytesIn, 0, bufferBytesCount);
                        bufferBytesCount = stream.Read(bytesIn, 0, bytesIn.Length);
                    }

                }
            }
            catch
            {
                // A partly written file is not scanned, so it is removed.
                outputStream.Close();
                // A partly written temp file is deleted before the error is rethrown, so it is
                // never scanned.
                System.IO.File.Delete(tempFileName);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the file handle, the response stream and the
                // response are always released.
                outputStream.Close();
                if (stream != null)
                {
                    stream.Close();
                }
                resp.Close();
            }
            log.Info(string.Format("Completed writing the File {0} to the disk at {1}", spFileToScan.URL, DateTime.Now.ToString()));

            string fileExtension = Path.GetExtension(currentDocumentName);
            try
            {
                log.Info(string.Format("Started scanning the File {0} at {1}", spFileToScan.URL, DateTime.Now.ToString()));
                // The scanner implementation is picked from the extension, for example ".docx" or
                // ".aspx", the only two that CanScanDocument lets through.
                IDocumentScanner concreteScanner = DocumentScannerFactory.Create(fileExtension);
                 
                List<ScanResult> scanResult = concreteScanner.Scan(tempFileName, patterns, spFileToScan.URL);
                log.Info(string.Format("Completed scanning the File {0} at {1}", spFileToScan.URL, DateTime.Now.ToString()));

                // Permissions are looked up only for files with hits, which costs one extra
                // context and query per such file.
                if (scanResult != null && scanResult.Count > 0)
                {
                    using (var ctx = Helper.GetClientContext(siteUrl.Trim(), type))
                    {
                        string permissions = Helper.GetPermissions(spFileToScan.FileObj, ctx);
                        for (int i = 0; i < scanResult.Count; i++)
                        {
                            // All hits from one file share the same permission string.
                            scanResult[i].Permissions = permissions;
                        }
                    }
                    // Other workers add to this list too, so the lock keeps AddRange from
                    // overlapping them.
                    lock (ScanResultsForSite)
                    {
                        ScanResultsForSite.AddRange(scanResult);
                    }

                }
            }
            finally
            {
                log.Info(string.Format("Started deleting the File {0} at {1}", tempFileName, DateTime.Now.ToString()));
                // In a finally block, so the temp file is deleted even when scanning or the
                // permission lookup throws.
                System.IO.File.Delete(tempFileName);
                log.Info(string.Format("Completed deleting the  File {0} at {1}", tempFileName, DateTime.Now.ToString()));
            }
        }
      
        /// <summary>
        /// Write the results to Scan results excel file, log errors to Error list file and update summary information.
        /// </summary>
        /// <param name="scanFileName"></param>
        private void WriteScanResultToFile(string scanFileName)
        {
            try
            {
                var excelHelper = new ExcelHelper();
                // Results and errors for this site go into the workbook named scanFileName,
                // followed by the pattern totals and the error lines in ErrorSummary.txt.
                excelHelper.AddResults(scanFileName, ScanResultsForSite);
                excelHelper.AddErrors(scanFileName, ErrorListForSite);
                AppendToSummaryData();
                foreach (ErrorInfo info in ErrorListForSite)
                {
                    System.IO.File.AppendAllText("ScanFiles\\ErrorSummary.txt", info.Message + System.Environment.NewLine);
                }
                // The per-site lists are emptied on both paths, so the next site starts empty even
                // after a write failure. In that case this site's hits are lost, and only a
                // message in Errors records it.
                ScanResultsForSite.Clear();
                ErrorListForSite.Clear();
            }
            catch (Exception ex)
            {
                ScanResultsForSite.Clear();
                ErrorListForSite.Clear();
                Errors.Add(new ErrorInfo(string.Format("Error while writing to excel file: {0}", ex.Message)));
            }
        }

      

    }
}
