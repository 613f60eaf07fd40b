/*
 * One key/value pair, written as columns A and B by ExcelHelper.
 */
namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public class SummaryInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
