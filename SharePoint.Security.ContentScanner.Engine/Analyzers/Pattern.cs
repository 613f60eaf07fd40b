/*
 * Pairs a regular expression with its name for document scanning.
 */
namespace SharePoint.Security.ContentScanner.Engine.Analyzers
{
    public class Pattern
    {
        public string RegEx { get; set; }
        public string Name { get; set; }
    }
}
