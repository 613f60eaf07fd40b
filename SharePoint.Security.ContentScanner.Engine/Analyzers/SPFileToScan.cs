/*
 * Holds one SharePoint file to scan: its URL, size and client file object.
 */
using Microsoft.SharePoint.Client;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public class SPFileToScan
    {
        public string URL { get; set; }
        public long FileSize { get; set; }

        public File FileObj { get; set; }
    }
}
