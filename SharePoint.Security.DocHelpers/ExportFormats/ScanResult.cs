/*
 * One content-scan match; ExcelHelper.AddResults writes its six strings as columns A to F of Scan
 * Results.
 */
namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public class ScanResult
    {
        public string MatchingContent { get; set; }
        public string FileFullName { get; set; }
        public string MoreInfo { get; set; }
        public string FileType { get; set; }
        public string Permissions { get; set; }
        public string Pattern { get; set; }
    }
}
