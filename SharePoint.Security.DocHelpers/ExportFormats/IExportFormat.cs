/*
 * Turns summary pairs and rule data into a report; ExcelExportFormat returns the file path.
 */
using System.Collections.Generic;

namespace SharePoint.Security.DocHelpers.ExportFormats
{
    public interface IExportFormat
    {
        string Export(IEnumerable<KeyValuePair<string, string>> summaryInfo, IEnumerable<RuleData> ruleData);
    }
}
