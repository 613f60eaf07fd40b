using System;
using System.Collections.Generic;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    /// <summary>
    /// Interface implemented by the document scanner classes
    /// </summary>
    public interface IDocumentScanner
    {
        List<SharePoint.Security.DocHelpers.ExportFormats.ScanResult> Scan(String tempDocPath, List<Pattern> patterns, string fileFullPath);
    }
}
