/*
 * Reads a page file as plain text and runs each pattern over it, labelling matches with the
 * qualifier set in the constructor.
 */
using System.Collections.Generic;
using SharePoint.Security.DocHelpers.ExportFormats;
using System.IO;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public class ASPXDocumentScanner : BaseDocumentScanner
    {
        public ASPXDocumentScanner()
        {
            this.DocQualifier = "Web Page ASPX";
            Results = new List<ScanResult>();
        }



        public override List<ScanResult> Scan(string tempDocPath, List<Pattern> patterns, string fileFullPath)
        {
            var text = File.ReadAllText(tempDocPath);
            SearchRegExpString(text, patterns, fileFullPath, "", this.DocQualifier);
            // Results is never cleared, so repeated calls on one instance accumulate matches.
            return Results;
        }
    }
}
