/*
 * Subclasses implement Scan and pass extracted text to SearchRegExpString, which appends one
 * ScanResult per regex match to the shared Results list. CheckProperties finds an Open XML
 * package's core properties by reflection and searches each non-empty value, tagging its results
 * with the property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SharePoint.Security.DocHelpers.ExportFormats;
using DocumentFormat.OpenXml.Packaging;
using SharePoint.Security.ContentScanner.Engine.Helpers;
using log4net;

namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public abstract class BaseDocumentScanner : IDocumentScanner
    {
        protected const int MaxToDisplay = 50;
        protected string DocQualifier;

        protected BaseDocumentScanner()
        {
            this.DocQualifier = "Word Document";
            Results = new List<ScanResult>();
        }

        #region IDocumentScanner Members

        public abstract List<ScanResult> Scan(string tempDocPath, List<Pattern> patterns, string fileFullPath);

        #endregion

        public List<ScanResult> Results { get; set; }

        protected void SearchRegExpString(string text, List<Pattern> patterns, string displayFileName, string prefix, string fileType)
        {
            // A null text or pattern list throws; an empty pattern list adds nothing.
            if (text == null || patterns == null)
            {
                throw new ArgumentNullException("Content or regular expression is null.");
            }

            foreach (Pattern p in patterns)
            {
                // Each pattern is built anew and matched case-insensitively; an invalid expression
                // throws here, after earlier patterns' results were already added.
                var regex = new Regex(p.RegEx, RegexOptions.IgnoreCase);
                for (Match match = regex.Match(text); match.Success; match = match.NextMatch())
                {
                    int length;
                    // The reported text is not the regex match itself: it runs from the match
                    // start to the first space, comma or carriage return, the end of text, or 50
                    // characters. For example, a match at "abc def" reports "abc".
                    for (length = 0; match.Index + length < text.Length && length < MaxToDisplay; length++)
                    {
                        if (text[match.Index + length] == ' '
                            || text[match.Index + length] == ','
                            || text[match.Index + length] == '\r')
                        {
                            break;
                        }
                    }

                    string stringMatch = text.Substring(match.Index, length);
                    while (stringMatch.EndsWith("\r"))
                    {
                        stringMatch = text.Substring(match.Index, --length);
                    }

                    // Pattern holds the name and expression, or only the expression if the name is
                    // empty; MoreInfo holds the caller's prefix.
                    var currentExposure = new ScanResult
                    {
                                                  FileFullName = displayFileName,
                                                  FileType = fileType,
                                                  MatchingContent = text.Substring(match.Index, length),
                                                  MoreInfo = prefix,
                                                  Pattern = string.IsNullOrEmpty(p.Name) ? p.RegEx : p.Name + " " + p.RegEx
                                              };
                
                    Results.Add(currentExposure);
                }
            }
        }

        protected void CheckProperties(OpenXmlPackage propContainer, List<Pattern> patterns, string displayFileName, string prefix, string fileType)
        {
          // Reflection over the runtime type lists every public property, so each core property is
          // searched without naming it.
          var properties = propContainer.PackageProperties.GetType().GetProperties();

          foreach (var property in properties)
          {
            var propName = property.Name;

            var value = property.GetValue(propContainer.PackageProperties, null);
            // Null and empty values are skipped; other values are searched through ToString, so
            // prefix "Doc" and property Title give MoreInfo "Doc[Title]".
            if (value != null && value.ToString() != "")
            {
              SearchRegExpString(value.ToString(), patterns, displayFileName, 
                                   string.Format("{0}[{1}]", prefix, propName), fileType);
            }
          }
        }
    }
}
