using System;
using System.Collections.Generic;
using SharePoint.Security.DocHelpers.ExportFormats;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    /// <summary>
    /// Interface implemented by the document scanner classes
    /// </summary>
    public interface IDocumentScanner
    {
        List<ScanResult> Scan(String tempDocPath, List<Pattern> patterns, string fileFullPath);
    }
}
