using System;
using System.IO;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Packaging;
using SharePoint.Security.DocHelpers.ExportFormats;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    /// <summary>
    /// Class for scanning Word doc files
    /// </summary>
    public class WordDocumentScanner : BaseDocumentScanner
    {
        /// <summary>
        /// Constructor for WordDocumentScanner
        /// </summary>
        public WordDocumentScanner()
        {
            DocQualifier = "Word Doc";
        }

        /// <summary>
        /// Scans doc file
        /// </summary>
        /// <param name="tempDocPath"></param>
        /// <param name="patterns"></param>
        /// <param name="fileFullPath"></param>
        public override List<ScanResult> Scan(String tempDocPath, List<Pattern> patterns, string fileFullPath)
        {
            // tempDocPath is path to a wordDoc
            using (WordprocessingDocument wdoc = WordprocessingDocument.Open(tempDocPath, true))
            {
                CheckProperties(wdoc, patterns, fileFullPath, "MetaData", DocQualifier);
                // check the document content
                string docText = null;
                using (StreamReader sr = new StreamReader(wdoc.MainDocumentPart.GetStream()))
                {
                    docText = sr.ReadToEnd();
                }

                SearchRegExpString(docText, patterns, fileFullPath, "", DocQualifier);
            }

            return this.Results;
        }

    }
}
