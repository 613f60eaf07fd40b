/*
 * Shared static state and helpers for finding the sites to scan. GetSites walks each start URL
 * with client contexts from GetClientContext, adds every URL it reaches to the static Urls list,
 * and mirrors the site tree as SiteViewModel nodes under scanSitesView. The credential fields must
 * be set before GetClientContext is called for servers that are not "Online". Scanner uses
 * CanScanDocument to filter files and GetFileUrl to build download URLs, and adds its totals to
 * scanPatternSummary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
 
using SharePoint.Security.ContentScanner.Engine.Analyzers;
using SharePoint.Security.DocHelpers.ExportFormats;
using System.Net;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using Microsoft.SharePoint.Client;
using MSDN.Samples.ClaimsAuth;
using log4net;
using System.Security;

namespace SharePoint.Security.ContentScanner.Engine.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Gets server URL given a URI
        /// </summary>
        public static Uri GetServerUrl(this Uri url)
        {
            return new Uri(
                string.Format(
                    "{0}://{1}{2}",
                    url.Scheme,
                    url.Host,
                    (url.Port == 80 || url.Port == 443) ? "" : string.Format(":{0}", url.Port)
                    ));
        }

        public static string GetFileUrl(this Microsoft.SharePoint.Client.File file)
        {
            var url = new Uri(file.Context.Url.ToLower());
            return string.Format("{0}{1}",
                        url.GetServerUrl().GetLeftPart(UriPartial.Authority), file.ServerRelativeUrl); 
        }

        public static string GetUrl(this Web webApp)
        {
            var url = new Uri(webApp.Context.Url.ToLower());
            return string.Format("{0}{1}",
                        url.GetServerUrl().GetLeftPart(UriPartial.Authority), webApp.ServerRelativeUrl);
        }
    }

    public static partial class Helper
    {
        /// <summary>
        /// Collects the URLs found by every GetSites call. Nothing here clears it except the error
        /// path in GetSites, so repeated calls keep adding to it.
        /// </summary>
        public static readonly List<string> Urls = new List<string>();

      

        public static string userName = string.Empty; 
        public static string password = string.Empty;
        public static string userDomain = string.Empty;

        public static List<SummaryInfo> scanSummary = new List<SummaryInfo>();
        /// <summary>
        /// Totals per pattern kept across all sites scanned in the process. Values are counts
        /// stored as strings, which AppendToSummaryData parses and updates.
        /// </summary>
        public static List<SummaryInfo> scanPatternSummary = new List<SummaryInfo>();
        /// <summary>
        /// Root of the sites tree. Each start URL passed to GetSites becomes a child of this node.
        /// </summary>
        public static SiteViewModel scanSitesView = new SiteViewModel { SitePath = "Sites to Scan" };
        public static List<string> unselectedUrls = new List<string>();

        /// <summary>
        /// true: able to scan false: not able to scan
        /// Verify if file can be scanned based on it's extension.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static bool CanScanDocument(string fileName, List<SelectedFileExtension> fileExtns)
        {
            var currentFileExtension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(currentFileExtension))
            {
                return false;
            }
            // Only ".docx" and ".aspx" files are scannable, and only when that extension is also
            // in fileExtns, compared case-insensitively. For example, "Plan.DOCX" passes only if
            // ".docx" is selected.
            switch (currentFileExtension.ToLower())
            {
                case (".docx"):
                    foreach (SelectedFileExtension fileExt in fileExtns)
                    {
                        if (fileExt.FileExtension.Equals(currentFileExtension, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    return false;
                case (".aspx"):
                    foreach (SelectedFileExtension fileExt in fileExtns)
                    {
                        if (fileExt.FileExtension.Equals(currentFileExtension, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Creates a client context for the site url, using claims authentication for Online servers and the configured credentials otherwise.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static ClientContext GetClientContext(string url,string type)
        {
            // The type must match "Online" exactly. Any other value, including null, takes the
            // credential path.
            if (type == "Online")
            {
                return ClaimClientContext.GetAuthenticatedContext(url.Trim());
            }
            else
            {
                ClientContext ctx = new ClientContext(url.Trim());                
                // Credentials are set only when all three fields are non-empty; otherwise none are
                // set here.
                if (userName != string.Empty && password != string.Empty && userDomain != string.Empty)
                   ctx.Credentials = new NetworkCredential(userName, password, userDomain);                
                return ctx;
            }
        }
    
        #region Fetch Sites
        /// <summary>
        /// Fetches valid Sharepoint Sites cofigured.
        /// </summary>
        /// <param name="type">Type of Sharepoint server which can be On-premise or Sharepoint Online</param>
        /// <param name="Url">Valid Url</param>
        /// <param name="fetchSubSites">Boolean value for whether to fetch sub-sites for the site</param>
        /// <returns>List of valid Sites configured in Sharepoint Site</returns>
        /// 
        public static List<string> GetSites(List<string> urls, List<ErrorInfo> errors, string type, bool useExistingAuthCookie = true, bool fetchSubSites = true)
        {
            ILog log = Logger.Log;
            SiteViewModel siteNode;
            try
            {

                // Clearing the cookie makes the next claims sign-in start fresh instead of reusing
                // the cookie from an earlier call.
                if (type == "Online" && !useExistingAuthCookie)
                {
                    ClaimClientContext.AuthCookie = null;
                }

                foreach (var url in urls)
                {
                    siteNode = new SiteViewModel();
                    siteNode.SitePath = url;
                    scanSitesView.Subsites.Add(siteNode);
                    Helper.GetSites(url, errors, type, siteNode, useExistingAuthCookie, fetchSubSites);
                    // This check covers every error in the list, including ones the caller added
                    // before this call. On any error the tree and Urls are cleared but the loop
                    // continues, so for start URLs [a, b] where a fails, the result holds only b
                    // and its subsites.
                    if (errors.Count > 0)
                    {
                        scanSitesView.Subsites.Clear();                        
                        Urls.Clear();
                    }
                }
                // Returns the shared static list itself, not a copy.
                return Urls;
            }
            catch (ApplicationException ex)
            {
                log.Error("An application error has occured: " + ex.Message);
                errors.Add(new ErrorInfo("An application error has occured: " + ex.Message));
                throw;
            }
            catch (ArgumentException ex)
            {
                log.Error("An error has occured: " + ex.Message);
                errors.Add(new ErrorInfo("An error has occured: " + ex.Message));
                throw;
            }
            catch (WebException web)
            {
                string message = string.Format("An Error has occured for user authorization. {0}", web.Message);
                errors.Add(new ErrorInfo(message));
                throw;
            }
            catch (Exception ex)
            {
                log.Error("Error while adding to subsites" + ex.Message);
                {
                    errors.Add(new ErrorInfo("Error while adding to subsites" + ex.Message));
                }
                // Errors outside the three types above are recorded and give null instead of being
                // rethrown, so callers must check for null.
                return null;
            }
        }

        /// <summary>
        /// Adds url to Urls before reading anything, so a site whose subsites can't be read is
        /// still listed. It then recurses into each subsite, adding a ticked node under parentNode
        /// for each one.
        /// </summary>
        public static void GetSites(string url, List<ErrorInfo> errors, string type, SiteViewModel parentNode, bool useExistingAuthCookie = true, bool fetchSubSites = true)
        {
            using (ClientContext cc = GetClientContext(url, type))
            {
                try
                {
                    Urls.Add(url);
                    if (!fetchSubSites)
                    {
                        return;
                    }
                    Web webApp = cc.Web;
                    cc.Load(webApp, website => website.Webs, website => website.Title);
                    // Loads the direct subsites and the title of this web in one round trip.
                    cc.ExecuteQuery();

                    for (int i = 0; i != webApp.Webs.Count; i++)
                    {
                        SiteViewModel subsite = new SiteViewModel();
                        subsite.SitePath = webApp.Webs[i].Url;
                        // Found subsites start ticked for scanning. Start URLs are added by the
                        // list overload without being ticked.
                        subsite.IsSelected = true;
                        parentNode.Subsites.Add(subsite);
                        try
                        {
                            // The recursion uses the default arguments, which is fine because
                            // subsites are only walked when fetchSubSites is true.
                            GetSites(webApp.Webs[i].Url, errors, type, subsite);
                            
                        }
                        catch (PropertyOrFieldNotInitializedException)
                        {
                            // If a subsite's Url was not loaded, the URL is rebuilt from the
                            // server part of the context and the subsite's ServerRelativeUrl.
                            GetSites(webApp.Webs[i].GetUrl(), errors, type, subsite);                            
                        }

                    }
                }
                catch (NullReferenceException)
                {
                    // Rethrown, so the list overload records a second message and returns null.
                    errors.Add(new ErrorInfo("An application error has occured. Please check the URI provided"));
                    throw;
                }
                catch (Exception ex)
                {
                    // Other failures are recorded and swallowed, so the caller goes on with this
                    // site's siblings and this site stays in Urls.
                    string errorMessage = string.Format("Unable to process {0}. Error: {1}", url, ex.Message);
                    ErrorInfo error = new ErrorInfo(errorMessage);
                    errors.Add(error);
                }              
            }
        }
        #endregion

       
        
    }
}
